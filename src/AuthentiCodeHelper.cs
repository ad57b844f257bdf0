/*
 * Checks one file's Authenticode signature. A file-info struct is copied into unmanaged memory, a
 * WinVerifyTrust data struct points at it, and WinVerifyTrust runs without UI. Both structs mirror
 * native layouts, so their field order and StructSize values must stay as they are. Only a zero
 * result counts as trusted; any other result, or a missing wintrust.dll or entry point, gives
 * false.
 */
using System;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Verifies a file's Authenticode signature through WinVerifyTrust.
    /// </summary>
    internal static class AuthentiCodeHelper
    {
        /// <summary>
        /// The LPStruct marshalling on WinVerifyTrust passes this Guid by pointer as the action id.
        /// </summary>
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// WTD_UI_NONE keeps WinVerifyTrust from showing any window, and WTD_CHOICE_FILE makes it
        /// read FileInfo as a WintrustFileInfo. WTD_STATEACTION_IGNORE keeps no state between
        /// calls, so no second closing call is needed.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// Sequential Unicode layout makes the marshalled copy match the native file-info struct;
        /// File and KnownSubject stay zero, so only the path names the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WintrustData data);

        /// <summary>
        /// True only when WinVerifyTrust accepts the file's signature; false for any other answer
        /// and where wintrust.dll can't be loaded.
        /// </summary>
        public static bool IsTrusted(string fileName, IntPtr hwnd)
        {
            var fileInfo = new WintrustFileInfo
            {
                StructSize = (uint) Marshal.SizeOf(typeof(WintrustFileInfo)),
                FilePath = fileName
            };
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            try
            {
                // false because the fresh block holds no earlier struct to free; the call
                // allocates a native copy of FilePath that DestroyStructure later releases.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new WintrustData
                {
                    StructSize = (uint) Marshal.SizeOf(typeof(WintrustData)),
                    UiChoice = WTD_UI_NONE,
                    RevocationChecks = WTD_REVOKE_NONE,
                    UnionChoice = WTD_CHOICE_FILE,
                    FileInfo = fileInfoPointer,
                    StateAction = WTD_STATEACTION_IGNORE
                };
                return WinVerifyTrust(hwnd, WintrustActionGenericVerifyV2, ref data) == 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            finally
            {
                // Runs before FreeHGlobal because it reads the string pointer stored inside the
                // block in order to free it.
                Marshal.DestroyStructure(fileInfoPointer, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
