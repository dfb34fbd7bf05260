using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PotatoMusic.Core.Library;

namespace PotatoMusic.App.Services.Nas;

/// <summary>
/// SMB authentication against a NAS. Windows authenticates per UNC server,
/// so account names with spaces or non-ASCII passwords cannot be embedded in a path.
/// Instead we open a session with WNetAddConnection2; once that succeeds,
/// plain \\host\share paths inside that session are already authenticated,
/// so one NasSite UNC path serves both scan and playback.
/// </summary>
static class NetworkShare
{
    /// <summary>
    /// Disk resource type and a connection that is not remembered across logons.
    /// </summary>
    const int ResourceTypeDisk = 1;
    const int ConnectTemporary = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(ref NetResource netResource, string? password,
        string? username, int flags);

    /// <summary>Authenticate the SMB session for a site's share. No-op for anonymous sites.</summary>
    public static void EnsureConnected(NasSite site, string password)
    {
        // Anonymous only when the username is blank and the password is empty; a whitespace-only
        // password still opens a session.
        if (string.IsNullOrWhiteSpace(site.Username) && string.IsNullOrEmpty(password))
            return;

        // Trims spaces, then forward slashes, so " /music/ " becomes "music" and the path is
        // \\host\music.
        var share = site.Share.Trim().Trim('/');
        Connect($@"\\{site.Host.Trim()}\{share}", site.Username.Trim(), password);
    }

    static void Connect(string remote, string username, string password)
    {
        // LocalName stays null, so the session is opened without mapping a drive letter.
        var net = new NetResource
        {
            Type = ResourceTypeDisk,
            RemoteName = remote,
        };
        // An empty username goes as null so the call falls back to the default user name.
        var code = WNetAddConnection2(ref net, password,
            username.Length == 0 ? null : username, ConnectTemporary);

        // 1219: already connected to this host with *different* credentials —
        // harmless for the caller, whose own share is what it wants now.
        if (code is 0 or 1219)
            return;
        throw new NasException(Localization.Loc.T("nas.error.connect_failed", Describe(code)));
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetShareEnum(string serverName, int level,
        out nint buffer, uint maxLength, out uint entriesRead,
        out uint totalEntries, ref uint resumeHandle);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(nint buffer);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShareInfo1
    {
        public string Name;
        public uint Type;
        public string? Remark;
    }

    /// <summary>List a host's disk shares (level 1). Authentication, if needed,
    /// comes from the server-level IPC$ session established first — so the
    /// browse step accepts the same credentials the scan step does.</summary>
    public static List<string> ListShares(string host, string username, string password)
    {
        // Same anonymous rule as EnsureConnected. The IPC$ session covers the whole server, so
        // NetShareEnum runs with these credentials.
        if (!string.IsNullOrWhiteSpace(username) || !string.IsNullOrEmpty(password))
            Connect(@"\\" + host.Trim() + @"\IPC$", username.Trim(), password);

        uint resume = 0;
        // Level 1 matches the ShareInfo1 layout. uint.MaxValue lets the API size one buffer for
        // all entries, so the resume handle is never looped on.
        var code = NetShareEnum(@"\\" + host.Trim(), 1,
            out var buffer, uint.MaxValue, out var read, out _, ref resume);
        if (code != 0)
            throw new NasException(Localization.Loc.T("nas.error.list_shares", Describe(code)));

        try
        {
            var shares = new List<string>();
            // Entries are contiguous fixed-size structs holding string pointers. On 64-bit that is
            // 8 + 4 + 4 padding + 8 = 24 bytes per step.
            var size = Marshal.SizeOf<ShareInfo1>();
            var ptr = buffer;
            for (var i = 0U; i < read; i++)
            {
                // The marshalled strings are managed copies, so they stay valid after the buffer
                // is freed below.
                var info = Marshal.PtrToStructure<ShareInfo1>(ptr);
                ptr += size;
                // 0 == STYPE_DISKTREE; skip hidden $-admin shares.
                if (info.Type == 0 && !string.IsNullOrEmpty(info.Name) && !info.Name.EndsWith('$'))
                    shares.Add(info.Name);
            }
            // Sorted by the current culture, case-insensitively.
            return shares.OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        finally
        {
            // Runs even when marshalling throws.
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>Turn a filesystem exception into one with the prefix and a readable reason.</summary>
    public static NasException Translate(Exception exception, string prefixKey)
    {
        // Passed through unchanged so an already-translated message is not prefixed twice.
        if (exception is NasException existing)
            return existing;

        var prefix = Localization.Loc.T(prefixKey);
        if (exception is UnauthorizedAccessException)
            return new NasException(prefix + ": " + Localization.Loc.T("nas.error.access_denied"), exception);
        // Checked before IOException because DirectoryNotFoundException derives from it.
        if (exception is DirectoryNotFoundException)
            return new NasException(prefix + ": " + Localization.Loc.T("nas.error.not_found"), exception);
        if (exception is IOException io)
        {
            // The low word of a Win32-based HRESULT is the Win32 code, e.g. 0x80070035 gives 53,
            // which maps to server_not_found.
            var code = io.HResult & 0xFFFF;
            if (code != 0)
                return new NasException(prefix + ": " + Describe(code), exception);
        }
        // Reached when the low word is zero or the exception is not an IOException.
        return new NasException(prefix + ": " + exception.Message, exception);
    }

    /// <summary>
    /// Unknown codes use the system message from Win32Exception, which is in the OS language, not
    /// necessarily the app's.
    /// </summary>
    static string Describe(int code) => code switch
    {
        5 => Localization.Loc.T("nas.error.access_denied"),
        53 => Localization.Loc.T("nas.error.server_not_found"),
        67 => Localization.Loc.T("nas.error.share_not_found"),
        86 => Localization.Loc.T("nas.error.wrong_password"),
        1219 => Localization.Loc.T("nas.error.other_credentials"),
        1231 => Localization.Loc.T("nas.error.unreachable"),
        1232 => Localization.Loc.T("nas.error.connect_server"),
        1326 => Localization.Loc.T("nas.error.bad_credentials"),
        _ => new Win32Exception(code).Message,
    };
}
