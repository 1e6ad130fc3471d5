// Stand-in for the Windows device setup API: an I/O port range resource (IO_DES).
namespace OSServices.SetupAPI
{
    public class IOResource
    {
        public struct IO_DES
        {
            public ulong IOD_Alloc_Base;
            public ulong IOD_Alloc_End;
        }

        public IOResource(ulong Base, ulong End)
        {
            IO_Header = new IO_DES { IOD_Alloc_Base = Base, IOD_Alloc_End = End };
        }

        public IO_DES IO_Header;
    }
}
