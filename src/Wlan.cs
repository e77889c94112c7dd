/*
 * Talks to the Windows WLAN service through wlanapi.dll. WlanClient opens a client handle,
 * registers one callback for 802.1X and auto-configuration notifications, and wraps interface
 * listing, profile storage, EAP credentials, scanning, visibility checks and connecting. The
 * callback runs on a service thread and only queues a small Note per event under a lock; Scan and
 * ConnectAndWait clear that queue, start an operation, then drain it through Next until a matching
 * event or their deadline. Failures the user must see become UserError, while DeleteProfile,
 * SetEapUserData and IsSsidVisible return status for the caller to judge. EapXml builds the TTLS
 * credential document that SetEapUserData stores.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

namespace EduroamConnect
{
    // ---------------------------------------------------------------- Wi-Fi adaptörü
    internal class WlanIf
    {
        public Guid Guid { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Holds a name from the States table, or the raw number when the value falls outside it.
        /// </summary>
        public string State { get; set; }
    }

    // ---------------------------------------------------------------- Windows kablosuz ağ hizmeti
    // Native Wifi API (wlanapi.dll) as documented by Microsoft.
    internal class WlanClient : IDisposable
    {
        private const uint SourceOneX = 0x4, SourceAcm = 0x8;
        private const uint AcmScanComplete = 7, AcmScanFail = 8, AcmConnectionComplete = 10, AcmConnectionAttemptFail = 11;
        private const uint OneXResultUpdate = 1;
        /// <summary>
        /// WlanSetProfile flag for a per-user profile; SetProfile passes 0 instead for a profile
        /// stored for all users.
        /// </summary>
        private const uint ProfileUser = 2;
        // WLAN_INTERFACE_STATE in its order.
        private static readonly string[] States = { "not_ready", "connected", "ad_hoc_network_formed", "disconnecting", "disconnected", "associating", "discovering", "authenticating" };

        /// <summary>
        /// Keeps only what the waiting code needs, copied out of the native notification inside the
        /// callback; Reason stays 0 for events that carry none.
        /// </summary>
        private struct Note
        {
            public uint Source, Code, Reason;
            public Guid If;
        }

        private IntPtr handle;
        // Held in a field so that the collector keeps the callback while the service may call it.
        private readonly WlanNotificationCallback callback;
        private readonly Queue<Note> notes = new Queue<Note>();

        /// <summary>
        /// The negotiated version and the previous notification sources are received but not used.
        /// A missing DLL or entry point becomes a UserError at once; a nonzero code from either
        /// call closes any handle already opened and becomes a UserError with the system text.
        /// </summary>
        public WlanClient()
        {
            int rc;
            uint version, previous;
            try
            {
                rc = WlanOpenHandle(2, IntPtr.Zero, out version, out handle);
                callback = OnNotification;
                // Registration runs only after the handle opened; otherwise rc keeps the open
                // error for the message below.
                if (rc == 0) rc = WlanRegisterNotification(handle, SourceOneX | SourceAcm, false, callback, IntPtr.Zero, IntPtr.Zero, out previous);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                throw new UserError("Windows kablosuz ağ hizmeti bulunamadı (wlanapi.dll): " + e.Message);
            }
            if (rc == 0) return;
            Dispose();
            throw new UserError("Windows kablosuz ağ hizmetine (WLAN AutoConfig) bağlanılamadı: " + Util.Win32Msg(rc));
        }

        /// <summary>
        /// Zeroing the handle makes a second Dispose, such as the one after a failed constructor,
        /// skip the native close.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero) WlanCloseHandle(handle, IntPtr.Zero);
            handle = IntPtr.Zero;
        }

        public List<WlanIf> GetInterfaces()
        {
            IntPtr list;
            int rc = WlanEnumInterfaces(handle, IntPtr.Zero, out list);
            if (rc != 0) throw new UserError("Wi-Fi adaptörleri okunamadı: " + Util.Win32Msg(rc));
            List<WlanIf> result = new List<WlanIf>();
            try
            {
                // The count is the list's first DWORD and each item is Marshal.SizeOf bytes, so
                // item i starts at 8 + i × size; the native list is freed in finally even if
                // marshalling throws.
                int size = Marshal.SizeOf(typeof(WlanInterfaceInfo));
                for (int i = 0; i < Marshal.ReadInt32(list); i++)
                {
                    // The items follow the two DWORDs of WLAN_INTERFACE_INFO_LIST.
                    WlanInterfaceInfo info = (WlanInterfaceInfo)Marshal.PtrToStructure(list + 8 + i * size, typeof(WlanInterfaceInfo));
                    // Example: state 1 becomes "connected", while a value outside the eight names
                    // is kept as its number, such as "9".
                    string state = info.State >= 0 && info.State < States.Length ? States[info.State] : info.State.ToString();
                    result.Add(new WlanIf { Guid = info.Guid, Description = info.Description, State = state });
                }
            }
            finally { WlanFreeMemory(list); }
            return result;
        }

        public bool DeleteProfile(Guid guid, string name)
        {
            // True only for a zero return; a profile that does not exist simply yields false.
            return WlanDeleteProfile(handle, ref guid, name, IntPtr.Zero) == 0;
        }

        public void SetProfile(Guid guid, string xml, bool allUsers)
        {
            uint reason;
            // overwrite is true, so a profile of the same name is replaced, and no security
            // descriptor is passed; on failure a nonzero reason code is turned into text through
            // ReasonText.
            int rc = WlanSetProfile(handle, ref guid, allUsers ? 0 : ProfileUser, xml, null, true, IntPtr.Zero, out reason);
            if (rc != 0) throw new UserError("Wi-Fi profili kaydedilemedi: " + Util.Win32Msg(rc) + (reason != 0 ? " – " + ReasonText(reason) : ""));
        }

        public int SetEapUserData(Guid guid, string profileName, string eapXml)
        {
            // Returns the raw Win32 code, and nothing here throws on failure.
            return WlanSetProfileEapXmlUserData(handle, ref guid, profileName, 0, eapXml, IntPtr.Zero);
        }

        /// <summary>
        /// Clears old notes first so an earlier scan's completion cannot end this wait. A failed
        /// WlanScan is only logged, and scan complete, scan failure and the deadline all return the
        /// same way, so callers cannot tell them apart.
        /// </summary>
        public void Scan(Guid guid, int timeoutMs)
        {
            Clear();
            int rc = WlanScan(handle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (rc != 0) { Log.Write("tarama HATA " + Util.Win32Msg(rc)); return; }
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            Note n;
            while (Next(guid, end, out n))
                if (n.Source == SourceAcm && (n.Code == AcmScanComplete || n.Code == AcmScanFail)) return;
        }

        /// <summary>
        /// Returns null when the list cannot be read, true when an entry's SSID bytes decode as
        /// UTF-8 to exactly ssid (case-sensitive), and otherwise false; the buffer is freed in
        /// every case.
        /// </summary>
        public bool? IsSsidVisible(Guid guid, string ssid)
        {
            IntPtr list;
            if (WlanGetAvailableNetworkList(handle, ref guid, 0, IntPtr.Zero, out list) != 0) return null;
            try
            {
                for (int i = 0; i < Marshal.ReadInt32(list); i++)
                {
                    // WLAN_AVAILABLE_NETWORK is 628 bytes; its DOT11_SSID (a length, then 32 bytes)
                    // follows the 256 WCHARs of the profile name.
                    IntPtr item = list + 8 + i * 628;
                    // The length is capped at the 32-byte field: a reported 7 for "eduroam" copies
                    // 7 bytes, and anything larger copies at most 32.
                    byte[] b = new byte[Math.Min(Marshal.ReadInt32(item, 512), 32)];
                    Marshal.Copy(item + 516, b, 0, b.Length);
                    if (Encoding.UTF8.GetString(b) == ssid) return true;
                }
                return false;
            }
            finally { WlanFreeMemory(list); }
        }

        /// <summary>
        /// Clears the queue, starts WlanConnect, then reads this interface's notes. Each nonzero
        /// 802.1X result update overwrites sub, so the last one wins. The first ACM completion or
        /// attempt failure ends the wait; Connected needs a completion whose reason is 0, so a
        /// completion with a nonzero reason counts as Failed. If the deadline passes first the
        /// result is Timeout, with reason 0 and sub possibly set.
        /// </summary>
        public ConnectResult ConnectAndWait(Guid guid, string profile, int timeoutMs, out uint reason, out uint sub)
        {
            reason = 0;
            sub = 0;
            Clear();
            WlanConnectionParameters p = new WlanConnectionParameters();
            p.Profile = profile;
            p.BssType = 1;
            int rc = WlanConnect(handle, ref guid, ref p, IntPtr.Zero);
            // Only a failure to start the attempt throws; the attempt's own failure comes back as
            // Failed.
            if (rc != 0) throw new UserError("Bağlantı başlatılamadı: " + Util.Win32Msg(rc));
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            Note n;
            while (Next(guid, end, out n))
            {
                if (n.Source == SourceOneX && n.Code == OneXResultUpdate && n.Reason != 0) sub = n.Reason;
                else if (n.Source == SourceAcm && (n.Code == AcmConnectionComplete || n.Code == AcmConnectionAttemptFail))
                {
                    reason = n.Reason;
                    return n.Code == AcmConnectionComplete && reason == 0 ? ConnectResult.Connected : ConnectResult.Failed;
                }
            }
            return ConnectResult.Timeout;
        }

        public static string ReasonText(uint reason)
        {
            StringBuilder sb = new StringBuilder(512);
            // The service fills the 512-character buffer; if that call fails, the code is shown in
            // hex, e.g. 255 gives "0xFF".
            return WlanReasonCodeToString(reason, sb.Capacity, sb, IntPtr.Zero) == 0 ? sb.ToString() : "0x" + reason.ToString("X");
        }

        private void Clear()
        {
            lock (notes) notes.Clear();
        }

        // Takes the next notification of this interface; false once the deadline has passed.
        private bool Next(Guid guid, DateTime end, out Note n)
        {
            // Notes for other interfaces are dequeued and dropped. Monitor.Wait releases the lock
            // so OnNotification can enqueue, and it returns on a PulseAll or after the remaining
            // time; the loop then rechecks the queue and the deadline. Example: with a 1500 ms
            // deadline and 400 ms gone, it waits at most 1100 ms.
            lock (notes)
            {
                while (true)
                {
                    while (notes.Count > 0)
                    {
                        n = notes.Dequeue();
                        if (n.If == guid) return true;
                    }
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    n = default(Note);
                    if (left <= 0) return false;
                    Monitor.Wait(notes, left);
                }
            }
        }

        // Runs on the service's thread.
        private void OnNotification(IntPtr data, IntPtr context)
        {
            // Source, Code and the interface are taken for every event; the data pointer is read
            // only here, while the callback runs.
            WlanNotificationData d = (WlanNotificationData)Marshal.PtrToStructure(data, typeof(WlanNotificationData));
            Note n = new Note { Source = d.Source, Code = d.Code, If = d.InterfaceGuid };
            // WLAN_CONNECTION_NOTIFICATION_DATA holds its reason code at byte 560, ONEX_RESULT_UPDATE_DATA
            // its OneX reason at byte 4.
            if (d.Source == SourceAcm && (d.Code == AcmConnectionComplete || d.Code == AcmConnectionAttemptFail) && d.DataSize >= 564)
                n.Reason = (uint)Marshal.ReadInt32(d.Data, 560);
            // Both payload reads are guarded by DataSize, so a payload shorter than the stated
            // minimum leaves Reason at 0.
            if (d.Source == SourceOneX && d.Code == OneXResultUpdate && d.DataSize >= 12)
                n.Reason = (uint)Marshal.ReadInt32(d.Data, 4);
            lock (notes)
            {
                notes.Enqueue(n);
                // PulseAll wakes every waiting Next, and each one filters by interface itself.
                Monitor.PulseAll(notes);
            }
        }

        // ---------------------------------------------------------------- wlanapi.dll
        private delegate void WlanNotificationCallback(IntPtr data, IntPtr context);

        /// <summary>
        /// Follows WLAN_INTERFACE_INFO: the GUID, 256 WCHARs of description, then the state as an
        /// int; its Marshal.SizeOf is the stride GetInterfaces uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WlanInterfaceInfo
        {
            public Guid Guid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
            public int State;
        }

        /// <summary>
        /// Matches WLAN_NOTIFICATION_DATA; Data points at DataSize bytes whose shape depends on
        /// Source and Code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WlanNotificationData
        {
            public uint Source, Code;
            public Guid InterfaceGuid;
            public uint DataSize;
            public IntPtr Data;
        }

        /// <summary>
        /// Fields follow WLAN_CONNECTION_PARAMETERS in order; ConnectAndWait sets only Profile and
        /// BssType, and the rest stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WlanConnectionParameters
        {
            public int Mode;
            public string Profile;
            public IntPtr Ssid, BssidList;
            public int BssType;
            public uint Flags;
        }

        [DllImport("wlanapi.dll")] private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);
        [DllImport("wlanapi.dll")] private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);
        [DllImport("wlanapi.dll")] private static extern int WlanRegisterNotification(IntPtr clientHandle, uint source, bool ignoreDuplicate, WlanNotificationCallback callback, IntPtr context, IntPtr reserved, out uint previousSource);
        [DllImport("wlanapi.dll")] private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);
        [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] private static extern int WlanDeleteProfile(IntPtr clientHandle, ref Guid interfaceGuid, string profileName, IntPtr reserved);
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] private static extern int WlanSetProfile(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, string profileXml, string allUserProfileSecurity, bool overwrite, IntPtr reserved, out uint reasonCode);
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] private static extern int WlanSetProfileEapXmlUserData(IntPtr clientHandle, ref Guid interfaceGuid, string profileName, uint flags, string eapXmlUserData, IntPtr reserved);
        [DllImport("wlanapi.dll")] private static extern int WlanScan(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, IntPtr ieData, IntPtr reserved);
        [DllImport("wlanapi.dll")] private static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr networkList);
        [DllImport("wlanapi.dll")] private static extern int WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref WlanConnectionParameters parameters, IntPtr reserved);
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] private static extern int WlanReasonCodeToString(uint reasonCode, int bufferSize, StringBuilder buffer, IntPtr reserved);
    }

    // ---------------------------------------------------------------- EAP kimlik bilgileri
    internal static class EapXml
    {
        // EAP-TTLS (type 21, author 311) user credentials for WlanSetProfileEapXmlUserData.
        public static string TtlsUser(string user, string pass)
        {
            // SecurityElement.Escape keeps the values from breaking the XML; a password a<b&c is
            // written as a&lt;b&amp;c.
            return "<EapHostUserCredentials xmlns=\"http://www.microsoft.com/provisioning/EapHostUserCredentials\""
                + " xmlns:eapCommon=\"http://www.microsoft.com/provisioning/EapCommon\">"
                + "<EapMethod><eapCommon:Type>21</eapCommon:Type><eapCommon:AuthorId>311</eapCommon:AuthorId></EapMethod>"
                + "<Credentials><EapTtls xmlns=\"http://www.microsoft.com/provisioning/EapTtlsUserPropertiesV1\">"
                + "<Username>" + SecurityElement.Escape(user) + "</Username>"
                + "<Password>" + SecurityElement.Escape(pass) + "</Password>"
                + "</EapTtls></Credentials></EapHostUserCredentials>";
        }
    }
}
