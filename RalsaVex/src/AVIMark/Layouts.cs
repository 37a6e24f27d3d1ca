/*
 * Record layouts of the AVIMark data files. The vendor's layout is not known here; this one is
 * plain and written down in the README: a client record in CLIENT.V2$ is 93 bytes of fixed ASCII
 * fields padded with spaces or NULs, then two 1-based offsets into PHRASE.V2$, where each text is
 * one length byte followed by that many ASCII bytes.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AVIMark
{
    public static class Layouts
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ClientV2
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] FirstNameField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] LastNameField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] AreaCodeField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PhoneField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] WorkField;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] FaxField;
            public int CellLocation;
            public int SpouseCellLocation;

            public string FirstName() => Text(FirstNameField);
            public string LastName() => Text(LastNameField);
            public string AreaCode() => Text(AreaCodeField);
            public string Phone() => Text(PhoneField);
            public string Work() => Text(WorkField);
            public string Fax() => Text(FaxField);

            private static string Text(byte[] field) => Encoding.ASCII.GetString(field).Trim(' ', '\0');
        }
    }
}
