/*
 * Client side of a native license check. ProtLink loads AnaCheck.dll, resolves its numbered
 * exports into a table and calls them through Cdecl delegates, and AnaProt exposes part of it as a
 * facade. Before the native start routine runs, Init performs a challenge exchange in which
 * ProtAuth builds and verifies 256-character hex tokens. Each token holds the product code, the
 * time of day and two values, is sealed with an MD5 digest and is scrambled by EFAlgorythm, with
 * RandomHelper supplying the random bytes and nonzero challenges. The library handle and export
 * table are shared static state, so Init must run first because several calls do nothing while the
 * library is unloaded, and Done unloads it. Many failures end the process with exit code 0 instead
 * of returning an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace AnaProt_Client
{
    public static class AnaProt
    {
        /// <summary>
        /// Does not return on failure: if the library cannot be loaded, authorization fails or the
        /// start export reports zero, the process exits.
        /// </summary>
        public static void Init(ushort ProductCode)
        {
            ProtLink.Init(ProductCode);
        }

        /// <summary>
        /// Calls the native shutdown export and unloads the library; it does nothing if Init never
        /// loaded it.
        /// </summary>
        public static void Done()
        {
            ProtLink.Done();
        }

        public static string GetMachineID()
        {
            return ProtLink.GetMachineID();
        }

        public static string GetProductKey()
        {
            return ProtLink.GetProductKey();
        }

        public static bool IsDemo()
        {
            return ProtLink.IsDemo();
        }
    }

    public static class EFAlgorythm
    {
        /// <summary>
        /// Lookup table indexed by a random selector byte modulo 70. Scanned from the high bit
        /// down, the set bits of an entry say which positions of a scrambled byte carry payload
        /// bits and which carry random filler.
        /// </summary>
        public static readonly byte[] BitDisp = {
            45, 46, 51, 53, 54, 57, 58,
            15, 23, 27, 29, 30, 39, 43,
            105, 106, 108, 113, 114, 116, 120,
            170, 172, 177, 178, 180, 184, 195,
            153, 154, 156, 163, 165, 166, 169,
            86, 89, 90, 92, 99, 101, 102,
            60, 71, 75, 77, 78, 83, 85,
            135, 139, 141, 142, 147, 149, 150,
            212, 216, 225, 226, 228, 232, 240,
            197, 198, 201, 202, 204, 209, 210
        };

        /// <summary>
        /// Expands each input byte to four output bytes: selector, mixed byte, selector, mixed
        /// byte. A 32-byte token therefore becomes 128 bytes, or 256 hex characters.
        /// </summary>
        public static byte[] EncryptBuffer(byte[] InBuf)
        {
            byte[] Result = new byte[InBuf.Length * 4]; int k = 0;
            for (int i = 0; i < InBuf.Length; i++)
            {
                // bt0 is the payload and bt1 is random filler. Both persist across the two pairs,
                // so the second mixed byte continues consuming bits from where the first stopped.
                byte bt0 = InBuf[i], bt1 = RandomHelper.GetRandomByte();
                for (int j = 0; j < 2; j++)
                {
                    byte btx = 0;
                    byte bty = RandomHelper.GetRandomByte();
                    // The raw selector is stored, not the table entry, so DecryptBuffer can repeat
                    // the same BitDisp lookup.
                    Result[k] = bty; k++;
                    bty = EFAlgorythm.BitDisp[bty % 70];
                    for (int l = 0; l < 8; l++)
                    {
                        // Builds the mixed byte most significant bit first. When the mask bit is
                        // set the next payload bit is copied, otherwise the next filler bit.
                        btx = (byte)(btx * 2);
                        if (bty > 127)
                            if (bt0 > 127)
                                btx = (byte)(btx | 1);
                            else;
                        else
                        if (bt1 > 127)
                            btx = (byte)(btx | 1);
                        else;
                        // Only the source that just supplied a bit is shifted, so each source is
                        // consumed in order without skipping bits.
                        if (bty > 127) bt0 = (byte)(bt0 * 2); else bt1 = (byte)(bt1 * 2);
                        bty = (byte)(bty * 2);
                    }

                    Result[k] = btx; k++;
                }
            }

            return Result;
        }

        public static byte[] DecryptBuffer(byte[] InBuf)
        {
            // Four input bytes yield one output byte; any trailing one to three bytes are ignored.
            byte[] Result = new byte[InBuf.Length >> 2]; int k = 0;
            for (int i = 0; i < Result.Length; i++)
            {
                byte btx = 0;
                for (int j = 0; j < 2; j++)
                {
                    // Re-derives the mask from the stored selector; k advances over each selector
                    // and mixed-byte pair.
                    byte bty = EFAlgorythm.BitDisp[InBuf[k] % 70], bt = InBuf[k + 1]; k += 2;
                    for (int l = 0; l < 8; l++)
                    {
                        // Keeps only the bits at mask-set positions and appends them to btx in
                        // order. Shifting btx as a byte keeps just the last eight bits collected
                        // over both pairs.
                        if (bty > 127)
                        {
                            btx = (byte)(btx * 2);
                            if (bt > 127) btx = (byte)(btx | 1);
                        }

                        bt = (byte)(bt * 2);
                        bty = (byte)(bty * 2);
                    }
                }

                Result[i] = btx;
            }

            return Result;
        }
    }

    public static class ProtAuth
    {
        /// <summary>
        /// 86400 seconds; SecondsPerDay - 1 is the last second of a day, used for the midnight wrap
        /// in TestAuth.
        /// </summary>
        const int SecondsPerDay = 24 * 60 * 60;
        /// <summary>
        /// Seconds since local midnight, 0 to 86399. It ignores the date, so tokens are matched by
        /// time of day only.
        /// </summary>
        private static uint GetSeconds()
        {
            DateTime time = DateTime.Now;
            return (uint)(time.Hour * 3600 + time.Minute * 60 + time.Second);
        }

        /// <summary>
        /// Never returns zero, because TestAuth treats a zero T or V argument as "any" or "echo". A
        /// zero challenge would disable the check it is meant to provide.
        /// </summary>
        public static uint GetRandCode()
        {
            uint Result = 0;
            while (Result == 0)
            {
                Result = RandomHelper.GetRandomUInt32();
            }
            return Result;
        }

        private static void CopyUInt32ToArray(uint value, ref byte[] array, int offset)
        {
            // Writes four bytes in host byte order; TestAuth reads them back with BitConverter in
            // the same order.
            var bytes = BitConverter.GetBytes(value);
            Buffer.BlockCopy(bytes, 0, array, offset, bytes.Length);
        }

        /// <summary>
        /// Token layout before scrambling: bytes 0-3 product code widened to uint, 4-7 current
        /// second, 8-11 V1, 12-15 V2, 16-31 MD5 of bytes 0-15. The result is 128 scrambled bytes
        /// printed as 256 uppercase hex digits.
        /// </summary>
        public static string GetNewAuth(ushort ProductCode, uint V1, uint V2)
        {
            byte[] Info = new byte[16];
            CopyUInt32ToArray(ProductCode, ref Info, 0);
            CopyUInt32ToArray(ProtAuth.GetSeconds(), ref Info, 4);
            CopyUInt32ToArray(V1, ref Info, 8);
            CopyUInt32ToArray(V2, ref Info, 12);

            MD5 md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(Info);

            byte[] info = new byte[32];
            Buffer.BlockCopy(Info, 0, info, 0, Info.Length);
            Buffer.BlockCopy(data, 0, info, 16, data.Length);
            var result = EFAlgorythm.EncryptBuffer(info);
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                sBuilder.Append(result[i].ToString("X2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Accepts only uppercase digits A-F, matching the "X2" format used by GetNewAuth;
        /// lowercase input is rejected.
        /// </summary>
        public static bool TestHexSyntax(string Code, int ExpectedLength)
        {
            if (Code.Length == ExpectedLength)
            {
                foreach (char c in Code)
                {
                    if ((c < '0' || c > '9') && (c < 'A' || c > 'F'))
                        return false;
                }
                return true;
            }
            return false;
        }

        private static int GetHexVal(char hex)
        {
            // Assumes a valid uppercase hex digit. Characters below ':' subtract 0x30, and letters
            // subtract 0x37, so 'C' (0x43) gives 12.
            return hex - (hex < ':' ? 0x30 : 0x37);
        }

        static byte[] StringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            if (NumberChars % 2 == 1)
            {
                NumberChars -= 1;
            }
            // With an odd length the last character is dropped, since only full pairs are
            // converted.
            byte[] bytes = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                bytes[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return bytes;
        }

        /// <summary>
        /// Checks a received token and, if it is valid, returns a fresh reply token; otherwise it
        /// returns an empty string. T1 and T2 are expected values for the token's two fields, with
        /// zero meaning any value. V1 and V2 go into the reply, with zero meaning echo the received
        /// field.
        /// </summary>
        public static string TestAuth(string AuthCode, ushort ProductCode, uint T1, uint T2, uint V1, uint V2)
        {
            // 256 characters is exactly the size GetNewAuth produces for a 32-byte token.
            if (TestHexSyntax(AuthCode, 256))
            {
                byte[] info = EFAlgorythm.DecryptBuffer(StringToByteArray(AuthCode));
                var Info = new byte[16];
                Buffer.BlockCopy(info, 0, Info, 0, 0x10);
                byte[] md5Hash = MD5.Create().ComputeHash(Info);

                bool same = true;
                // Every byte is compared without stopping early; any mismatch rejects the token.
                for (int i = 0; i < 16; i++)
                    if (md5Hash[i] != info[16 + i])
                        same = false;
                if (same && BitConverter.ToUInt32(info, 0) == ProductCode)
                {
                    uint seconds = ProtAuth.GetSeconds(), HaveSeconds = BitConverter.ToUInt32(info, 4);
                    // The token must be from this second or the previous one. The extra case
                    // handles midnight: a token stamped 86399 is accepted when the current second
                    // is 0.
                    if (seconds == HaveSeconds || seconds == HaveSeconds + 1 || (seconds == 0) && HaveSeconds == SecondsPerDay - 1)
                    {
                        uint L1 = BitConverter.ToUInt32(info, 8), L2 = BitConverter.ToUInt32(info, 12);

                        if ((T1 == 0) || (T1 == L1))
                            if ((T2 == 0) || (T2 == L2))
                            {
                                if (V1 == 0) V1 = L1;
                                if (V2 == 0) V2 = L2;
                                return ProtAuth.GetNewAuth(ProductCode, V1, V2);
                            }
                    }
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Holds the loaded AnaCheck.dll handle and its export table, and wraps each export in a typed
    /// delegate call.
    /// </summary>
    public static class ProtLink
    {
        /// <summary>
        /// Of these, prStart and prDemo are used below as indexes into FUNC.
        /// </summary>
        const int prFirst = 0, prStart = 1, prExpire = 2, prDemo = 3, prAbort = 4, prTimeUp = 5, prOffline = 6;

        const int MUSTEXIST = 8;  // previsous functions must not fail 

        /// <summary>
        /// Exports FUNC00 to FUNC12 are looked up, so the table has MAXFUNC + 1 = 13 slots.
        /// </summary>
        const int MAXFUNC = 12;

        /// <summary>
        /// Each delegate describes the signature of the export with the same number, for example
        /// FUNC00 for FUNC[0]. All use the Cdecl calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr FUNC00(IntPtr Data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte FUNC01();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void FUNC02(IntPtr Proc);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte FUNC03(byte ShowUI);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void FUNC04();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void FUNC05();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void FUNC06();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte FUNC07();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte FUNC08();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void FUNC09(byte Drive);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr FUNC10();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr FUNC11();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate byte FUNC12();

        /// <summary>
        /// Zero means the library is not loaded, and a zero FUNC slot means that export was not
        /// found.
        /// </summary>
        private static IntPtr HandleLib = (IntPtr)0;
        private static IntPtr[] FUNC = new IntPtr[MAXFUNC + 1];

        /// <summary>
        /// Runs a challenge exchange with export 0 and is true only when all replies check out.
        /// Each side must echo the other's latest random value in a token stamped with the current
        /// second and sealed with the digest.
        /// </summary>
        public static bool Authorized(ushort ProductCode)
        {
            String IntAuth = "", ExtAuth = "";
            if (FUNC[0] != (IntPtr)0)  //  AnaAssignAuth
            {
                var GetAnaAssignAuth = (FUNC00)Marshal.GetDelegateForFunctionPointer(FUNC[0], typeof(FUNC00));
                // Called with a null pointer once before the first real token is passed.
                GetAnaAssignAuth((IntPtr)0); // AnaAssignAuth(NULL)

                uint rc0 = ProtAuth.GetRandCode(), rc1, rc2;     // internal challenge authorization
                rc1 = ProtAuth.GetRandCode();
                IntAuth = ProtAuth.GetNewAuth(ProductCode, rc0, rc1);

                // Marshal.PtrToStringAnsi method is used to convert IntPtr to string.
                // The Marshal.StringToHGlobalAnsi() method get the reference of the string in the form of a pointer.
                string s = Marshal.PtrToStringAnsi(GetAnaAssignAuth(Marshal.StringToHGlobalAnsi(IntAuth)));     // anacheck response

                if (s == null || s == "") return false;                                     // error in anacheck

                rc2 = ProtAuth.GetRandCode();                    // external authorization

                // The reply must carry rc0, the challenge just sent, in its first field. The
                // answer carries a new challenge, rc2, plus the reply's second field echoed back.
                ExtAuth = ProtAuth.TestAuth(s, ProductCode, rc0, 0, rc2, 0);

                if (ExtAuth == "") return false;

                s = Marshal.PtrToStringAnsi(GetAnaAssignAuth(Marshal.StringToHGlobalAnsi(ExtAuth)));    // anacheck response

                if (s == null || s == "")
                    return false;                                 // error in anacheck

                // A new random value is generated for this last check; the resulting token is only
                // tested for being non-empty.
                rc0 = ProtAuth.GetRandCode();                   // internal visualization

                var z = ProtAuth.TestAuth(s, ProductCode, rc2, 0, rc0, 0);
                return !(z == "");
            }

            return false;
        }

        /// <summary>
        /// Loads the library once and resolves every export by its zero-padded name, for example
        /// FUNC07. If loading fails, the handle stays zero and a later call tries again.
        /// </summary>
        private static void InitLibrary()
        {
            if (HandleLib == (IntPtr)0)
            {
                HandleLib = NativeMethods.LoadLibrary("AnaCheck.dll");
                if (HandleLib != (IntPtr)0)
                {
                    string name;
                    for (int i = 0; i <= MAXFUNC; i++)
                    {
                        name = "FUNC" + i.ToString().PadLeft(2, '0');
                        FUNC[i] = NativeMethods.GetProcAddress(HandleLib, name);

                        // Exports 0 to 8 are required, and a missing one ends the process. This is
                        // why Remove and CanRun can call FUNC[7] and FUNC[8] without a null check.
                        if ((i <= MUSTEXIST) && (FUNC[i] == (IntPtr)0))
                            System.Environment.Exit(0);
                    }
                }
            }
        }

        private static void DoneLibrary()
        {
            if (HandleLib != (IntPtr)0)
            {
                NativeMethods.FreeLibrary(HandleLib);
                HandleLib = (IntPtr)0;
                // Clearing the table after FreeLibrary keeps stale addresses from an unloaded
                // module from being called.
                for (int i = 0; i <= MAXFUNC; i++)
                    FUNC[i] = (IntPtr)0;
            }
        }

        public static void AnaProt_SetDrive(byte Drive)
        {
            InitLibrary();
            // Export 9 is optional, so a missing one is silently skipped.
            if ((HandleLib != (IntPtr)0) && (FUNC[9] != (IntPtr)0))
                ((FUNC09)Marshal.GetDelegateForFunctionPointer(FUNC[9], typeof(FUNC09))).Invoke(Convert.ToByte(Drive));
        }

        /// <summary>
        /// The order is load, then authorize, then call export 1. Any failure along the way ends
        /// the process instead of returning.
        /// </summary>
        public static void Init(ushort ProductCode)
        {
            InitLibrary();
            if (HandleLib != (IntPtr)0)
            {
                if (Authorized(ProductCode))
                {
                    if (FUNC[prStart] == (IntPtr)0)
                        System.Environment.Exit(0);
                    if (((FUNC01)Marshal.GetDelegateForFunctionPointer(FUNC[prStart], typeof(FUNC01))).Invoke() == 0)
                        System.Environment.Exit(0);                   // error in anaprot
                }
                else
                    System.Environment.Exit(0);
            }
            else
                System.Environment.Exit(0);

        }

        /// <summary>
        /// Unlike Init, this does not load the library; it does nothing unless the library was
        /// already loaded.
        /// </summary>
        public static void First(IntPtr Proc)
        {
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[2] == (IntPtr)0)
                    System.Environment.Exit(0);
                ((FUNC02)Marshal.GetDelegateForFunctionPointer(FUNC[2], typeof(FUNC02))).Invoke(Proc);
            }
        }

        public static bool Licensed(bool ShowUI)
        {
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[3] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }

                // Index prDemo is 3, the same slot checked just above.
                var GotoDemo = (FUNC03)Marshal.GetDelegateForFunctionPointer(FUNC[prDemo], typeof(FUNC03));
                byte B;
                if (ShowUI)
                    B = GotoDemo(1);
                else
                    B = GotoDemo(0);
                return (B != 0);
            }

            return false;            // No license
        }

        public static void StartDemo()
        {
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[4] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                ((FUNC04)Marshal.GetDelegateForFunctionPointer(FUNC[4], typeof(FUNC04))).Invoke();
            }
        }

        public static void EndDemo()
        {
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[5] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                ((FUNC05)Marshal.GetDelegateForFunctionPointer(FUNC[5], typeof(FUNC05))).Invoke();
            }
        }

        public static void Done()
        {
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[6] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                ((FUNC06)Marshal.GetDelegateForFunctionPointer(FUNC[6], typeof(FUNC06))).Invoke();
                // The native shutdown export is called before the library is unloaded. Afterwards,
                // methods that call InitLibrary will load it again.
                DoneLibrary();
            }
        }

        public static bool Remove(ushort ProductCode)
        {
            InitLibrary();
            // Evaluation short-circuits: the export is invoked only after a successful load and a
            // successful authorization.
            return (HandleLib != (IntPtr)0) && Authorized(ProductCode) && ((FUNC07)Marshal.GetDelegateForFunctionPointer(FUNC[7], typeof(FUNC07))).Invoke() != 0;
        }

        public static bool CanRun(ushort ProductCode)
        {
            InitLibrary();
            return (HandleLib != (IntPtr)0) && Authorized(ProductCode) && ((FUNC08)Marshal.GetDelegateForFunctionPointer(FUNC[8], typeof(FUNC08))).Invoke() != 0;
        }

        public static string GetMachineID()
        {
            InitLibrary();
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[10] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                // The returned pointer is converted to a managed string; a null native pointer
                // yields null rather than an empty string.
                return Marshal.PtrToStringAnsi(((FUNC10)Marshal.GetDelegateForFunctionPointer(FUNC[10], typeof(FUNC10))).Invoke());
            }
            return "";
        }

        public static string GetProductKey()
        {
            InitLibrary();
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[11] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                return Marshal.PtrToStringAnsi(((FUNC11)Marshal.GetDelegateForFunctionPointer(FUNC[11], typeof(FUNC11))).Invoke());
            }
            return "";

        }

        public static bool IsDemo()
        {
            InitLibrary();
            if (HandleLib != (IntPtr)0)
            {
                if (FUNC[MAXFUNC] == (IntPtr)0)
                {
                    System.Environment.Exit(0);
                }
                return ((FUNC12)Marshal.GetDelegateForFunctionPointer(FUNC[12], typeof(FUNC12))).Invoke() != 0;
            }

            return false;
        }

    }

    class RandomHelper
    {
        /// <summary>
        /// One shared generator serves all callers; syncLock serializes access to it.
        /// </summary>
        private static readonly RandomNumberGenerator GetInstance = RandomNumberGenerator.Create();
        private static readonly Object syncLock = new Object();
        public static int GetRandomInt(int max)
        {
            lock (syncLock)
            { // synchronize
                // A max of zero or less returns 0 without drawing.
                if (max <= 0) return 0;
                uint range = (uint)max;
                // Rejection sampling removes modulo bias. For max 256, limit = 16777215 × 256 =
                // 4294967040, so the 256 highest values are drawn again.
                uint limit = (uint.MaxValue / range) * range;
                byte[] buffer = new byte[4];
                uint value;
                do
                {
                    GetInstance.GetBytes(buffer);
                    value = BitConverter.ToUInt32(buffer, 0);
                } while (value >= limit);
                return (int)(value % range);
            }
        }

        public static byte GetRandomByte()
        {
            return (byte)GetRandomInt(256);
        }

        public static ushort GetRandomUInt16()
        {
            return (ushort)GetRandomInt(65536);
        }

        /// <summary>
        /// Combines two 16-bit draws. The shift may produce a negative int, but the cast to uint
        /// keeps all 32 bits.
        /// </summary>
        public static uint GetRandomUInt32()
        {
            // we have to do it in two parts because max int value is 0x7fffffff
            return (uint)((GetRandomInt(65536) << 16) | GetRandomInt(65536));
        }
    }

    /// <summary>
    /// Win32 imports used by ProtLink to load AnaCheck.dll at run time, look up its exports by name
    /// and unload it.
    /// </summary>
    static class NativeMethods
    {
        // kernel32.dll - LoadLibrary
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        // kernel32.dll - GetProcAddress
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        // kernel32.dll - FreeLibrary
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }

}
