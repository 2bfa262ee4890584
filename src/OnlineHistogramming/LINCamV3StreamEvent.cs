/*
 * A plain mutable data holder for one event: a 64-bit counter, sixteen unsigned 16-bit fields and
 * two signed 64-bit times, with no behaviour.
 */
namespace Dravario.DAQ.OnlineHistogramming;

public class LINCamV3StreamEvent
{
  public ulong Ms;
  public ushort X;
  public ushort Y;
  public ushort A;
  public ushort Q1;
  public ushort Q2;
  public ushort Q3;
  public ushort Q4;
  public ushort Q5;
  public ushort Q6;
  public ushort Q7;
  public ushort Q8;
  public ushort Q9;
  public ushort Q10;
  public ushort Q11;
  public ushort Q12;
  public ushort Dt;
  public long StartTime;
  public long StopTime;
}
