/*
 * A custom exception type whose three constructors pass message and inner exception straight to
 * System.Exception.
 */
using System;

namespace Dravario.DAQ.PhotonsFileWriter;

public class PhotonAATInconsistencyException : System.Exception
{
  public PhotonAATInconsistencyException() { }
  public PhotonAATInconsistencyException(string message)
      : base(message) { }
  public PhotonAATInconsistencyException(string message, Exception inner)
      : base(message, inner) { }
}
