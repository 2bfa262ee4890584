using Google.Protobuf;
using Dravario.Base;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Dravario.DAQ.LINCamV4
{
}
