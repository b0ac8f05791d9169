/*
 * Serves one FTP control connection, mapping client paths onto a configured root folder on the
 * local file system. RunAsync reads command lines through ReadLineAsync, splits each into verb and
 * argument, and hands them to HandleAsync, which replies on the control stream and calls a helper
 * per command. Data transfers rely on shared state set by earlier commands: PASV/EPSV leave a
 * listener in _pasv, PORT/EPRT leave a target in _active, and REST leaves an offset in _restart.
 * OpenDataAsync uses that state, and EndData clears all three after each transfer attempt. Replies
 * follow the client's encoding: OPTS UTF8 pins it, otherwise each non-ASCII line switches it
 * between UTF-8 and code page 949.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LormeLio
{
    /// <summary>
    /// One instance per accepted TcpClient; all fields are changed from the single RunAsync loop
    /// without locking, so commands are handled strictly one after another. Close releases the
    /// listener and socket; RunAsync never calls it itself.
    /// </summary>
    internal sealed class FtpSession
    {
        /// <summary>
        /// Maximum wait for any control bytes; when it passes, ReadLineAsync replies 421 and
        /// returns null, which ends RunAsync.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Bounds each single wait (passive accept, active connect, each upload read), not a whole
        /// transfer, so an upload that keeps sending data never times out.
        /// </summary>
        private static readonly TimeSpan DataTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Throws DecoderFallbackException on invalid bytes; ReadLineAsync relies on that throw to
        /// tell a UTF-8 line from a code page 949 line. No BOM is emitted.
        /// </summary>
        private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        /// <summary>
        /// Non-throwing, BOM-less UTF-8, the default for replies and listings and the fallback when
        /// code page 949 is unavailable.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Cached by the Cp949 getter; stays null until first use.
        /// </summary>
        private static Encoding _cp949;

        private static Encoding Cp949
        {
            get
            {
                // Lazy so the code page lookup happens only when a non-UTF-8 line or OPTS UTF8 OFF
                // first needs it.
                if (_cp949 == null)
                {
                    // Replacement fallbacks turn bytes or characters that can't be mapped into
                    // substitutes instead of exceptions. If the code page can't be obtained, Utf8
                    // is cached, so later calls don't retry and "code page 949" replies are plain
                    // UTF-8.
                    try { _cp949 = Encoding.GetEncoding(949, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback); }
                    catch { _cp949 = Utf8; }
                }
                return _cp949;
            }
        }

        private readonly int _id;
        private readonly TcpClient _client;
        private readonly ServerOptions _opt;
        /// <summary>
        /// Root with trailing separators removed; Resolve joins virtual segments onto it and checks
        /// that results stay under it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Client address as text, IPv4-mapped addresses shown as IPv4; SetActiveAsync compares
        /// PORT/EPRT targets against this exact string.
        /// </summary>
        private readonly string _remote;
        private NetworkStream _ctl;
        /// <summary>
        /// Encoding for every reply and for LIST/NLST data; changed by OPTS and by ReadLineAsync's
        /// detection.
        /// </summary>
        private Encoding _enc = Utf8;
        /// <summary>
        /// True only after OPTS UTF8 (ON); while true, ReadLineAsync no longer changes _enc.
        /// </summary>
        private bool _encodingFixed;
        private bool _loggedIn;
        private string _user = "";
        /// <summary>
        /// Virtual directory, always starting with "/" and built only by Resolve, so it never holds
        /// "." or ".." segments.
        /// </summary>
        private string _cwd = "/";
        /// <summary>
        /// Pending passive listener; PassiveAsync clears _active and SetActiveAsync closes this, so
        /// at most one of the two is set.
        /// </summary>
        private TcpListener _pasv;
        private IPEndPoint _active;
        /// <summary>
        /// Physical path recorded by a successful RNFR; the next RNTO consumes it.
        /// </summary>
        private string _renameFrom;
        /// <summary>
        /// Offset from REST, read by the next STOR or RETR and reset to 0 by EndData.
        /// </summary>
        private long _restart;

        /// <summary>
        /// _readBuf with _readPos/_readLen persists across ReadLineAsync calls, so bytes after a
        /// newline in one network read are kept for the next command.
        /// </summary>
        private readonly byte[] _readBuf = new byte[4096];
        private int _readLen, _readPos;

        public FtpSession(int id, TcpClient client, ServerOptions opt)
        {
            _id = id;
            _client = client;
            _opt = opt;
            _root = opt.Root.TrimEnd('\\', '/');
            var ep = client.Client.RemoteEndPoint as IPEndPoint;
            _remote = ep == null ? "?" : MapIPv4(ep.Address).ToString();
        }

        public void Close()
        {
            ClosePassive();
            try { _client.Close(); } catch { }
        }

        private void Log(string msg)
        {
            // Prefixes every log line with the session id and client address so lines from
            // concurrent sessions can be told apart.
            ServerLog.Write("[" + _id + " " + _remote + "] " + msg);
        }

        /// <summary>
        /// Sends the 220 greeting, then handles one command per line until cancellation, a null
        /// line (timeout, closed or failed read) or QUIT.
        /// </summary>
        public async Task RunAsync(CancellationToken ct)
        {
            _client.NoDelay = true;
            _ctl = _client.GetStream();
            Log("접속");

            await ReplyAsync(220, "LormeLio ready.").ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                string line = await ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                    break;

                // ReadLineAsync splits on LF only, so a trailing CR is still present here; NULs
                // and surrounding spaces are stripped too.
                line = line.Trim('\r', '\n', ' ', '\0');
                if (line.Length == 0)
                    continue;

                // Example: "stor   my scan.pdf" gives verb "STOR" and arg "my scan.pdf"; spaces
                // after the first one are skipped but spaces inside the argument stay.
                string verb = line, arg = "";
                int sp = line.IndexOf(' ');
                if (sp > 0)
                {
                    verb = line.Substring(0, sp);
                    arg = line.Substring(sp + 1).TrimStart(' ');
                }
                verb = verb.ToUpperInvariant();

                try
                {
                    if (!await HandleAsync(verb, arg, ct).ConfigureAwait(false))
                        break;
                }
                catch (IOException ex)
                {
                    Log("통신 오류: " + ex.Message);
                    break;
                }
                catch (Exception ex)
                {
                    Log("처리 오류 (" + verb + "): " + ex.Message);
                    await ReplyAsync(451, "Local error in processing.").ConfigureAwait(false);
                }
            }
            Log("접속 종료");
        }

        /// <summary>
        /// Returns false only for QUIT, which tells RunAsync to stop. Verbs in the outer switch
        /// work before login; all others go through the login check in the default branch.
        /// </summary>
        private async Task<bool> HandleAsync(string verb, string arg, CancellationToken ct)
        {
            switch (verb)
            {
                case "USER":
                    // A new USER drops any earlier login, so PASS must follow again.
                    _user = arg;
                    _loggedIn = false;
                    await ReplyAsync(331, "Password required.").ConfigureAwait(false);
                    return true;
                case "PASS":
                    // The login flag is set for any PASS argument, even with no prior USER; the
                    // log then shows an empty-user marker.
                    _loggedIn = true;
                    Log("로그인: " + (_user.Length == 0 ? "(빈 사용자)" : _user));
                    await ReplyAsync(230, "Login successful.").ConfigureAwait(false);
                    return true;
                case "QUIT":
                    await ReplyAsync(221, "Goodbye.").ConfigureAwait(false);
                    return false;
                case "NOOP":
                    await ReplyAsync(200, "OK.").ConfigureAwait(false);
                    return true;
                case "SYST":
                    await ReplyAsync(215, "UNIX Type: L8").ConfigureAwait(false);
                    return true;
                case "FEAT":
                    // Multi-line reply written raw because ReplyAsync always produces a single
                    // "code text" line.
                    await ReplyRawAsync("211-Features:\r\n UTF8\r\n EPSV\r\n EPRT\r\n PASV\r\n SIZE\r\n MDTM\r\n REST STREAM\r\n211 End\r\n").ConfigureAwait(false);
                    return true;
                case "OPTS":
                    // "UTF8" or "UTF8 ON" enables UTF-8 and pins it; any argument containing "OFF"
                    // switches to code page 949 and leaves detection active. Example: "OPTS UTF8
                    // OFF" sets _enc to Cp949 with _encodingFixed false, so a later valid UTF-8
                    // line switches replies back.
                    if (arg.ToUpperInvariant().StartsWith("UTF8", StringComparison.Ordinal))
                    {
                        bool on = arg.ToUpperInvariant().IndexOf("OFF", StringComparison.Ordinal) < 0;
                        _enc = on ? Utf8 : Cp949;
                        _encodingFixed = on;
                        await ReplyAsync(200, on ? "UTF8 mode enabled." : "UTF8 mode disabled.").ConfigureAwait(false);
                    }
                    else
                        await ReplyAsync(501, "Option not understood.").ConfigureAwait(false);
                    return true;
                case "PBSZ":
                case "PROT":
                case "AUTH":
                case "CCC":
                    // All TLS-related commands are refused with 502; the session continues in
                    // plain text.
                    await ReplyAsync(502, "Encryption is not supported.").ConfigureAwait(false);
                    return true;
                case "HELP":
                    await ReplyAsync(214, "Help: see RFC 959.").ConfigureAwait(false);
                    return true;
                default:
                    // Every verb not handled above needs a prior PASS.
                    if (!_loggedIn)
                    {
                        await ReplyAsync(530, "Please login with USER and PASS.").ConfigureAwait(false);
                        return true;
                    }
                    switch (verb)
                    {
                        case "PWD":
                        case "XPWD":
                            // Embedded quotes are doubled inside the quoted path, e.g. /a"b is
                            // sent as "/a""b".
                            await ReplyAsync(257, "\"" + _cwd.Replace("\"", "\"\"") + "\" is the current directory.").ConfigureAwait(false);
                            return true;
                        case "CWD":
                        case "XCWD":
                            await ChangeDirAsync(arg).ConfigureAwait(false);
                            return true;
                        case "XCUP":
                        case "CDUP":
                            await ChangeDirAsync("..").ConfigureAwait(false);
                            return true;
                        case "TYPE":
                        case "STRU":
                            // Any TYPE or STRU argument is accepted; transfers always copy raw
                            // bytes unchanged.
                            await ReplyAsync(200, verb + " set.").ConfigureAwait(false);
                            return true;
                        case "MODE":
                            if (arg.Trim().ToUpperInvariant() == "S")
                                await ReplyAsync(200, "Mode set to S.").ConfigureAwait(false);
                            else
                                await ReplyAsync(504, "Only stream mode is supported.").ConfigureAwait(false);
                            return true;
                        case "ALLO":
                            await ReplyAsync(202, "No storage allocation necessary.").ConfigureAwait(false);
                            return true;
                        case "PASV":
                            await PassiveAsync(false).ConfigureAwait(false);
                            return true;
                        case "EPSV":
                            // Only no argument, "1" or "ALL" is accepted; "2" gets 522. EPSV then
                            // opens the same listener as PASV.
                            if (arg.Trim().ToUpperInvariant() == "ALL" || arg.Trim().Length == 0 || arg.Trim() == "1")
                                await PassiveAsync(true).ConfigureAwait(false);
                            else
                                await ReplyAsync(522, "Network protocol not supported, use (1).").ConfigureAwait(false);
                            return true;
                        case "PORT":
                            await PortAsync(arg).ConfigureAwait(false);
                            return true;
                        case "EPRT":
                            await EprtAsync(arg).ConfigureAwait(false);
                            return true;
                        case "REST":
                        {
                            long v;
                            // _restart changes only when the argument parses as a non-negative
                            // integer; a bad REST leaves any earlier offset in place.
                            if (long.TryParse(arg.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0)
                            {
                                _restart = v;
                                await ReplyAsync(350, "Restarting at " + v + ".").ConfigureAwait(false);
                            }
                            else
                                await ReplyAsync(501, "Invalid restart position.").ConfigureAwait(false);
                            return true;
                        }
                        case "NLST":
                        case "LIST":
                            // NLST sends bare names; LIST sends FormatEntry lines.
                            await ListAsync(arg, verb == "NLST", ct).ConfigureAwait(false);
                            return true;
                        case "STOR":
                            await StoreAsync(arg, false, false, ct).ConfigureAwait(false);
                            return true;
                        case "APPE":
                            await StoreAsync(arg, true, false, ct).ConfigureAwait(false);
                            return true;
                        case "STOU":
                            await StoreAsync(arg, false, true, ct).ConfigureAwait(false);
                            return true;
                        case "RETR":
                            await RetrieveAsync(arg, ct).ConfigureAwait(false);
                            return true;
                        case "SIZE":
                            await SizeAsync(arg).ConfigureAwait(false);
                            return true;
                        case "MDTM":
                            await MdtmAsync(arg).ConfigureAwait(false);
                            return true;
                        case "MKD":
                        case "XMKD":
                            await MakeDirAsync(arg).ConfigureAwait(false);
                            return true;
                        case "RMD":
                        case "XRMD":
                            await RemoveDirAsync(arg).ConfigureAwait(false);
                            return true;
                        case "DELE":
                            await DeleteAsync(arg).ConfigureAwait(false);
                            return true;
                        case "RNFR":
                            await RenameFromAsync(arg).ConfigureAwait(false);
                            return true;
                        case "RNTO":
                            await RenameToAsync(arg).ConfigureAwait(false);
                            return true;
                        case "ABOR":
                            // Transfers run to completion inside their own command, so ABOR only
                            // drops a pending PASV/PORT setup; _restart is left as is.
                            ClosePassive();
                            _active = null;
                            await ReplyAsync(226, "Abort successful.").ConfigureAwait(false);
                            return true;
                        case "SITE":
                            await ReplyAsync(200, "SITE command ignored.").ConfigureAwait(false);
                            return true;
                        default:
                            await ReplyAsync(502, "Command not implemented.").ConfigureAwait(false);
                            return true;
                    }
            }
        }

        /// <summary>
        /// Turns a client path into a virtual path and a physical path under _root, returning false
        /// for rejected names or results outside the root. Example: _cwd "/in", arg "../out/a.pdf"
        /// gives stack [out, a.pdf], virtual "/out/a.pdf" and physical root\out\a.pdf. An empty or
        /// null arg resolves to _cwd itself, which callers needing a file name must check.
        /// </summary>
        private bool Resolve(string arg, out string virtualPath, out string physical)
        {
            virtualPath = null;
            physical = null;

            // Backslashes count as separators, so "a\b" is two segments.
            string a = (arg ?? "").Replace('\\', '/');
            var stack = new List<string>();
            // Relative paths start from the current directory; absolute ones from an empty stack.
            if (!a.StartsWith("/", StringComparison.Ordinal))
                foreach (string part in _cwd.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    stack.Add(part);

            foreach (string part in a.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                    continue;
                if (part == "..")
                {
                    // ".." at the root is ignored rather than rejected, so "/../x" resolves to
                    // "/x".
                    if (stack.Count > 0)
                        stack.RemoveAt(stack.Count - 1);
                    continue;
                }
                // Each segment must be a valid single file name and not blank.
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Trim().Length == 0)
                    return false;
                // Names ending in a dot or space are refused because Windows drops those
                // characters, so "a." would reach the file "a".
                if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal))
                    return false;
                string up = part.ToUpperInvariant();
                // The stem is cut at the first dot, so "COM1.tar.gz" has stem "COM1" and "nul.txt"
                // has stem "NUL"; both are refused as device names, along with CON, PRN, AUX and
                // COM/LPT plus one digit.
                int ext = up.IndexOf('.');
                string stem = ext >= 0 ? up.Substring(0, ext) : up;
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                    (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && char.IsDigit(stem[3])))
                    return false;
                stack.Add(part);
            }

            // An empty stack yields "/".
            virtualPath = "/" + string.Join("/", stack);
            string combined = _root;
            foreach (string part in stack)
                combined = Path.Combine(combined, part);

            // The separator appended to the root in the prefix test keeps a sibling like C:\scan2
            // from passing for root C:\scan. Comparisons ignore case.
            string full = Path.GetFullPath(combined);
            string rootFull = Path.GetFullPath(_root);
            if (!string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase))
                return false;

            physical = full;
            return true;
        }

        /// <summary>
        /// _cwd changes only when the resolved path exists as a directory; an empty argument
        /// resolves to _cwd and gets 250.
        /// </summary>
        private async Task ChangeDirAsync(string arg)
        {
            string vp, phys;
            if (Resolve(arg, out vp, out phys) && Directory.Exists(phys))
            {
                _cwd = vp;
                await ReplyAsync(250, "Directory changed to " + vp).ConfigureAwait(false);
            }
            else
                await ReplyAsync(550, "No such directory.").ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces any earlier passive listener or active target, then listens on the local
        /// address the control connection arrived on, so the client connects back to the same
        /// interface.
        /// </summary>
        private async Task PassiveAsync(bool extended)
        {
            ClosePassive();
            _active = null;
            // Mapped to IPv4 so the 227 reply can show a four-byte address.
            var local = MapIPv4(((IPEndPoint)_client.Client.LocalEndPoint).Address);

            TcpListener listener = null;
            // Ports are tried upward from PassiveMin; the first one that binds is used. Backlog 1
            // because only one data connection is accepted per listener.
            for (int p = _opt.PassiveMin; p <= _opt.PassiveMax && listener == null; p++)
            {
                try
                {
                    var l = new TcpListener(local, p);
                    l.Start(1);
                    listener = l;
                }
                catch (SocketException) { /* 사용 중 - 다음으로 */ }
            }
            if (listener == null)
            {
                // If every port in the range is busy, or the range is empty, the OS picks a free
                // port.
                listener = new TcpListener(local, 0);
                listener.Start(1);
            }
            _pasv = listener;
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // The 229 form carries only the port; the client reuses the control connection's
            // address.
            if (extended)
                await ReplyAsync(229, "Entering Extended Passive Mode (|||" + port + "|)").ConfigureAwait(false);
            else
            {
                var ip = local.GetAddressBytes();
                await ReplyAsync(227, string.Format(CultureInfo.InvariantCulture,
                    "Entering Passive Mode ({0},{1},{2},{3},{4},{5}).",
                    ip[0], ip[1], ip[2], ip[3], port >> 8, port & 0xFF)).ConfigureAwait(false);
            }
        }

        private async Task PortAsync(string arg)
        {
            string[] parts = arg.Split(',');
            int[] n = new int[6];
            bool ok = parts.Length == 6;
            for (int i = 0; ok && i < 6; i++)
                ok = int.TryParse(parts[i].Trim(), out n[i]) && n[i] >= 0 && n[i] <= 255;
            if (!ok)
            {
                await ReplyAsync(501, "Invalid PORT command.").ConfigureAwait(false);
                return;
            }
            var ip = new IPAddress(new byte[] { (byte)n[0], (byte)n[1], (byte)n[2], (byte)n[3] });
            await SetActiveAsync(ip, n[4] * 256 + n[5]).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects "&lt;d&gt;proto&lt;d&gt;address&lt;d&gt;port&lt;d&gt;" with any delimiter
        /// &lt;d&gt; taken from the first character. Example: "|2|::1|5282|" splits into ["", "2",
        /// "::1", "5282", ""]; the protocol field is not checked, the address family comes from
        /// parsing.
        /// </summary>
        private async Task EprtAsync(string arg)
        {
            if (arg.Length < 7)
            {
                await ReplyAsync(501, "Invalid EPRT command.").ConfigureAwait(false);
                return;
            }
            char delim = arg[0];
            string[] parts = arg.Split(delim);
            IPAddress ip; int port;
            // Port must be 1–65535; the parsed address must be valid IPv4 or IPv6.
            if (parts.Length < 4 || !IPAddress.TryParse(parts[2], out ip) || !int.TryParse(parts[3], out port) || port <= 0 || port > 65535)
            {
                await ReplyAsync(501, "Invalid EPRT command.").ConfigureAwait(false);
                return;
            }
            // Mapped so an IPv4-mapped IPv6 target compares equal to _remote.
            await SetActiveAsync(MapIPv4(ip), port).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts a data target only at the control peer's own address (string comparison with
        /// _remote) and only on port 20 or 1024 and above. A refusal leaves earlier data settings
        /// untouched.
        /// </summary>
        private async Task SetActiveAsync(IPAddress ip, int port)
        {
            if (ip.ToString() != _remote)
            {
                Log("다른 주소로의 능동 연결 거부: " + ip);
                await ReplyAsync(500, "Illegal PORT command.").ConfigureAwait(false);
                return;
            }
            if (port < 1024 && port != 20)
            {
                await ReplyAsync(500, "Illegal PORT command.").ConfigureAwait(false);
                return;
            }
            // Passive and active setups don't coexist; the newer one wins.
            ClosePassive();
            _active = new IPEndPoint(ip, port);
            await ReplyAsync(200, "PORT command successful.").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a connected data client, or null on timeout, cancellation, failure or when
        /// neither PASV nor PORT was given. Exceptions are logged here, not thrown.
        /// </summary>
        private async Task<TcpClient> OpenDataAsync(CancellationToken ct)
        {
            try
            {
                if (_pasv != null)
                {
                    // Only one connection is accepted. On timeout the accept is left pending; the
                    // caller's EndData stops the listener.
                    var accept = _pasv.AcceptTcpClientAsync();
                    // Task.Delay with the session token also completes on cancellation, so
                    // cancelling ends the wait with null as well.
                    if (await Task.WhenAny(accept, Task.Delay(DataTimeout, ct)).ConfigureAwait(false) != accept)
                        return null;
                    return await accept.ConfigureAwait(false);
                }
                if (_active != null)
                {
                    // The socket family follows the target so IPv6 EPRT targets work.
                    var c = new TcpClient(_active.AddressFamily);
                    var connect = c.ConnectAsync(_active.Address, _active.Port);
                    if (await Task.WhenAny(connect, Task.Delay(DataTimeout, ct)).ConfigureAwait(false) != connect)
                    {
                        c.Close();
                        return null;
                    }
                    try
                    {
                        // Awaited again to surface a connect failure; the socket is closed before
                        // rethrowing to the outer catch.
                        await connect.ConfigureAwait(false);
                    }
                    catch
                    {
                        c.Close();
                        throw;
                    }
                    return c;
                }
            }
            catch (Exception ex)
            {
                Log("데이터 연결 실패: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Can be called repeatedly; the listener is stopped at most once and errors from Stop are
        /// ignored.
        /// </summary>
        private void ClosePassive()
        {
            if (_pasv != null)
            {
                try { _pasv.Stop(); } catch { }
                _pasv = null;
            }
        }

        /// <summary>
        /// Called after every transfer attempt, successful or not, so each PASV/PORT and each REST
        /// serves exactly one command.
        /// </summary>
        private void EndData()
        {
            ClosePassive();
            _active = null;
            _restart = 0;
        }

        private async Task ListAsync(string arg, bool namesOnly, CancellationToken ct)
        {
            // Tokens starting with "-" are treated as options and dropped, e.g. "LIST -la my docs"
            // lists "my docs"; remaining tokens are rejoined with single spaces, so repeated
            // spaces in a name collapse.
            string target = "";
            foreach (string tk in (arg ?? "").Split(' '))
                if (tk.Length > 0 && !tk.StartsWith("-", StringComparison.Ordinal))
                    target = target.Length == 0 ? tk : target + " " + tk;
            string vp, phys;
            if (!Resolve(target, out vp, out phys) || (!Directory.Exists(phys) && !File.Exists(phys)))
            {
                EndData();
                await ReplyAsync(550, "No such file or directory.").ConfigureAwait(false);
                return;
            }

            var sb = new StringBuilder();
            // The whole listing is built before the 150 reply, directories first, then files.
            if (Directory.Exists(phys))
            {
                var di = new DirectoryInfo(phys);
                foreach (var d in di.GetDirectories())
                    sb.Append(namesOnly ? d.Name : FormatEntry(d.Name, true, 0, d.LastWriteTime)).Append("\r\n");
                foreach (var f in di.GetFiles())
                    sb.Append(namesOnly ? f.Name : FormatEntry(f.Name, false, f.Length, f.LastWriteTime)).Append("\r\n");
            }
            else
            {
                var f = new FileInfo(phys);
                sb.Append(namesOnly ? f.Name : FormatEntry(f.Name, false, f.Length, f.LastWriteTime)).Append("\r\n");
            }
            string listing = sb.ToString();

            // 150 goes out before the data connection is opened, as clients expect.
            await ReplyAsync(150, "Opening data connection for directory list.").ConfigureAwait(false);
            TcpClient data = await OpenDataAsync(ct).ConfigureAwait(false);
            if (data == null)
            {
                EndData();
                await ReplyAsync(425, "Can't open data connection.").ConfigureAwait(false);
                return;
            }
            try
            {
                // Closing the data connection marks the end of the listing for the client before
                // 226 is sent.
                using (data)
                using (NetworkStream ds = data.GetStream())
                {
                    // Encoded with the current reply encoding so names come back in the encoding
                    // the client was last detected using.
                    byte[] bytes = _enc.GetBytes(listing);
                    await ds.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
                }
                await ReplyAsync(226, "Transfer complete.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("목록 전송 실패: " + ex.Message);
                await ReplyAsync(426, "Connection closed; transfer aborted.").ConfigureAwait(false);
            }
            finally
            {
                EndData();
            }
        }

        /// <summary>
        /// Builds one "ls -l"-style line with fixed permissions, link count and owner/group, and
        /// the size right-aligned in 13 columns. Local times within the last six months, or in the
        /// future, show "MMM dd HH:mm"; older ones show "MMM dd  yyyy", the two spaces keeping the
        /// column width.
        /// </summary>
        private static string FormatEntry(string name, bool dir, long size, DateTime time)
        {
            // Unix 형식
            string stamp = time > DateTime.Now.AddMonths(-6)
                ? time.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
                : time.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
            return (dir ? "drwxrwxrwx" : "-rw-rw-rw-") + " 1 owner group " +
                   size.ToString(CultureInfo.InvariantCulture).PadLeft(13) + " " + stamp + " " + name;
        }

        /// <summary>
        /// Stores an upload: STOR overwrites, APPE appends, STOU picks a new name. The file is
        /// opened before the 150 reply, so an open failure is answered with 550 without a data
        /// connection; a failed transfer removes a file this command newly created unless
        /// appending.
        /// </summary>
        private async Task StoreAsync(string arg, bool append, bool unique, CancellationToken ct)
        {
            string vp, phys;
            // The STOU name is "scan_" plus local time as yyyyMMdd_HHmmss, "_" and six hex digits
            // from a new GUID; it is relative, so the file lands in _cwd, and the client's
            // argument is ignored.
            if (unique)
            {
                // 서버가 새 이름을 정한다.
                arg = "scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" +
                      Guid.NewGuid().ToString("N").Substring(0, 6);
                if (!Resolve(arg, out vp, out phys))
                {
                    await ReplyAsync(553, "Cannot create file.").ConfigureAwait(false);
                    EndData();
                    return;
                }
            }
            else if (!Resolve(arg, out vp, out phys) || arg.Trim().Length == 0)
            {
                EndData();
                await ReplyAsync(553, "File name not allowed.").ConfigureAwait(false);
                return;
            }

            string folder = Path.GetDirectoryName(phys);
            // The target must not be a directory and its parent folder must already exist; no
            // folders are created.
            if (Directory.Exists(phys) || folder == null || !Directory.Exists(folder))
            {
                EndData();
                await ReplyAsync(553, "Cannot create file here.").ConfigureAwait(false);
                return;
            }

            // Captured before opening, since FileMode.Create/OpenOrCreate make the file exist;
            // cleanup deletes only files this command created.
            bool existed = File.Exists(phys);
            // Copied now because EndData resets _restart before the transfer finishes.
            long restart = _restart;

            FileStream fs;
            try
            {
                // APPE always writes at the end and ignores any REST offset. FileShare.Read lets
                // others read the file while it is written.
                if (append)
                    fs = new FileStream(phys, FileMode.Append, FileAccess.Write, FileShare.Read);
                else if (restart > 0)
                {
                    // Truncates to the REST offset, or keeps the length if the file is shorter,
                    // then writes from the end. Example: a 10,000-byte file with REST 4096 is cut
                    // to 4,096 bytes and data continues there; a 1,000-byte file stays 1,000 and
                    // data starts at 1,000.
                    fs = new FileStream(phys, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    fs.SetLength(Math.Min(restart, fs.Length));
                    fs.Seek(0, SeekOrigin.End);
                }
                else
                    fs = new FileStream(phys, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex)
            {
                Log("파일 만들기 실패: " + vp + " / " + ex.Message);
                EndData();
                await ReplyAsync(550, "Cannot open file for writing.").ConfigureAwait(false);
                return;
            }

            try
            {
                // STOU tells the client the chosen name in the 150 text.
                await ReplyAsync(150, unique ? "FILE: " + Path.GetFileName(phys) : "Ok to send data.").ConfigureAwait(false);
            }
            catch
            {
                // A failed 150 means the control connection broke; the file is released and
                // removed if new, and the rethrow ends the session in RunAsync.
                fs.Dispose();
                if (!existed)
                    TryDelete(phys);
                throw;
            }

            TcpClient data = await OpenDataAsync(ct).ConfigureAwait(false);
            if (data == null)
            {
                fs.Dispose();
                if (!existed)
                    TryDelete(phys);
                EndData();
                await ReplyAsync(425, "Can't open data connection.").ConfigureAwait(false);
                return;
            }

            long total = 0;
            bool ok = false;
            try
            {
                using (data)
                using (NetworkStream ds = data.GetStream())
                using (fs)
                {
                    byte[] buf = new byte[65536];
                    while (true)
                    {
                        var read = ds.ReadAsync(buf, 0, buf.Length, ct);
                        // Each read gets its own DataTimeout; a timeout becomes an IOException
                        // handled by the catch below.
                        if (await Task.WhenAny(read, Task.Delay(DataTimeout, ct)).ConfigureAwait(false) != read)
                            throw new IOException("데이터 수신 시간 초과");
                        int n = await read.ConfigureAwait(false);
                        // A zero-byte read means the client closed the data connection, which
                        // marks end of file in stream mode.
                        if (n <= 0)
                            break;
                        await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        total += n;
                    }
                    // Flushed inside the try so a write error still counts as a failed upload.
                    await fs.FlushAsync(ct).ConfigureAwait(false);
                }
                ok = true;
            }
            catch (Exception ex)
            {
                Log("수신 실패: " + vp + " (" + total + " 바이트에서 중단) / " + ex.Message);
            }
            finally
            {
                // Runs after the usings have closed the data connection and file, before the final
                // reply.
                EndData();
            }

            // Only a complete read loop with a successful flush gets 226. A failed STOR over an
            // existing file keeps whatever was written, since FileMode.Create had already emptied
            // it.
            if (ok)
            {
                Log("파일 받음: " + vp + " (" + total.ToString("N0", CultureInfo.InvariantCulture) + " 바이트)");
                await ReplyAsync(226, "Transfer complete.").ConfigureAwait(false);
            }
            else
            {
                // 중간에 끊긴 새 파일은 지운다.
                if (!existed && !append)
                    TryDelete(phys);
                // 426 is sent after cleanup, so the client sees it only once the partial file is
                // handled.
                await ReplyAsync(426, "Connection closed; transfer aborted.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a file from the REST offset onward. FileShare.ReadWrite allows downloading a file
        /// that is still being uploaded.
        /// </summary>
        private async Task RetrieveAsync(string arg, CancellationToken ct)
        {
            string vp, phys;
            if (!Resolve(arg, out vp, out phys) || !File.Exists(phys))
            {
                EndData();
                await ReplyAsync(550, "File not found.").ConfigureAwait(false);
                return;
            }
            // Read before EndData resets it in the finally block.
            long offset = _restart;

            await ReplyAsync(150, "Opening data connection.").ConfigureAwait(false);
            TcpClient data = await OpenDataAsync(ct).ConfigureAwait(false);
            if (data == null)
            {
                EndData();
                await ReplyAsync(425, "Can't open data connection.").ConfigureAwait(false);
                return;
            }
            try
            {
                using (data)
                using (NetworkStream ds = data.GetStream())
                using (FileStream fs = new FileStream(phys, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The offset is clamped to the file length, so an offset past the end sends
                    // zero bytes and still answers 226.
                    if (offset > 0)
                        fs.Seek(Math.Min(offset, fs.Length), SeekOrigin.Begin);
                    // Closing the data connection after the copy tells the client the file is
                    // complete.
                    await fs.CopyToAsync(ds, 65536, ct).ConfigureAwait(false);
                }
                await ReplyAsync(226, "Transfer complete.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("보내기 실패: " + vp + " / " + ex.Message);
                await ReplyAsync(426, "Connection closed; transfer aborted.").ConfigureAwait(false);
            }
            finally
            {
                EndData();
            }
        }

        /// <summary>
        /// Replies with the byte count in decimal; directories and rejected paths get 550.
        /// </summary>
        private async Task SizeAsync(string arg)
        {
            string vp, phys;
            if (Resolve(arg, out vp, out phys) && File.Exists(phys))
                await ReplyAsync(213, new FileInfo(phys).Length.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            else
                await ReplyAsync(550, "File not found.").ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the last write time in UTC as 14 digits yyyyMMddHHmmss.
        /// </summary>
        private async Task MdtmAsync(string arg)
        {
            string vp, phys;
            if (Resolve(arg, out vp, out phys) && File.Exists(phys))
                await ReplyAsync(213, File.GetLastWriteTimeUtc(phys).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).ConfigureAwait(false);
            else
                await ReplyAsync(550, "File not found.").ConfigureAwait(false);
        }

        /// <summary>
        /// An empty name is refused since it would resolve to the current directory;
        /// Directory.CreateDirectory also creates missing parents, so "MKD a/b/c" can create three
        /// levels.
        /// </summary>
        private async Task MakeDirAsync(string arg)
        {
            string vp, phys;
            if (!Resolve(arg, out vp, out phys) || arg.Trim().Length == 0)
            {
                await ReplyAsync(550, "Directory name not allowed.").ConfigureAwait(false);
                return;
            }
            if (Directory.Exists(phys))
            {
                await ReplyAsync(550, "Directory already exists.").ConfigureAwait(false);
                return;
            }
            try
            {
                Directory.CreateDirectory(phys);
                Log("폴더 만듦: " + vp);
                await ReplyAsync(257, "\"" + vp.Replace("\"", "\"\"") + "\" created.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("폴더 만들기 실패: " + vp + " / " + ex.Message);
                await ReplyAsync(550, "Cannot create directory.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes only empty directories (non-recursive); the root itself is refused, and any
        /// delete failure is answered with 550.
        /// </summary>
        private async Task RemoveDirAsync(string arg)
        {
            string vp, phys;
            if (!Resolve(arg, out vp, out phys) || !Directory.Exists(phys) || vp == "/")
            {
                await ReplyAsync(550, "No such directory.").ConfigureAwait(false);
                return;
            }
            try
            {
                Directory.Delete(phys, false);
                await ReplyAsync(250, "Directory removed.").ConfigureAwait(false);
            }
            catch
            {
                await ReplyAsync(550, "Directory not empty or cannot be removed.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes files only; a directory path gets 550 "File not found".
        /// </summary>
        private async Task DeleteAsync(string arg)
        {
            string vp, phys;
            if (!Resolve(arg, out vp, out phys) || !File.Exists(phys))
            {
                await ReplyAsync(550, "File not found.").ConfigureAwait(false);
                return;
            }
            try
            {
                File.Delete(phys);
                Log("파일 삭제: " + vp);
                await ReplyAsync(250, "File deleted.").ConfigureAwait(false);
            }
            catch
            {
                await ReplyAsync(550, "Cannot delete file.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Records the physical source for the following RNTO; the root can't be renamed, and a
        /// failed RNFR clears any earlier pending source.
        /// </summary>
        private async Task RenameFromAsync(string arg)
        {
            string vp, phys;
            if (Resolve(arg, out vp, out phys) && (File.Exists(phys) || Directory.Exists(phys)) && vp != "/")
            {
                _renameFrom = phys;
                await ReplyAsync(350, "Ready for RNTO.").ConfigureAwait(false);
            }
            else
            {
                _renameFrom = null;
                await ReplyAsync(550, "File not found.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The pending source is cleared before any check, so every RNTO, even a failed one, needs
        /// a fresh RNFR.
        /// </summary>
        private async Task RenameToAsync(string arg)
        {
            string src = _renameFrom;
            _renameFrom = null;
            if (src == null)
            {
                await ReplyAsync(503, "RNFR required first.").ConfigureAwait(false);
                return;
            }
            string vp, phys;
            if (!Resolve(arg, out vp, out phys) || vp == "/")
            {
                await ReplyAsync(553, "File name not allowed.").ConfigureAwait(false);
                return;
            }
            try
            {
                // A source that is no longer a file is treated as a directory; Directory.Move
                // fails when the target exists, which is answered with 553.
                if (File.Exists(src))
                {
                    // An existing different target file is deleted first so the move can take its
                    // place. The case-insensitive equality check keeps a case-only rename such as
                    // a.pdf to A.pdf from deleting its own source.
                    if (File.Exists(phys) && !string.Equals(phys, src, StringComparison.OrdinalIgnoreCase))
                        File.Delete(phys);
                    File.Move(src, phys);
                }
                else
                    Directory.Move(src, phys);
                Log("이름 변경: " + Path.GetFileName(src) + " → " + vp);
                await ReplyAsync(250, "Rename successful.").ConfigureAwait(false);
            }
            catch
            {
                await ReplyAsync(553, "Rename failed.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Errors are ignored because callers use this only for best-effort cleanup.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }

        /// <summary>줄 끝까지 읽는다. UTF-8로는 해석되지 않는 줄은 CP949로 본다.</summary>
        private async Task<string> ReadLineAsync(CancellationToken ct)
        {
            // Collects bytes up to LF, refilling the shared buffer as needed; returns null on idle
            // timeout, cancellation, read error or a closed connection. The CR before LF stays in
            // the line for RunAsync to trim.
            var line = new List<byte>(128);
            while (true)
            {
                if (_readPos >= _readLen)
                {
                    var read = _ctl.ReadAsync(_readBuf, 0, _readBuf.Length, ct);
                    if (await Task.WhenAny(read, Task.Delay(IdleTimeout, ct)).ConfigureAwait(false) != read)
                    {
                        // A 421 is sent only on idle timeout; on cancellation the session ends
                        // without a reply.
                        if (!ct.IsCancellationRequested)
                            await ReplyAsync(421, "Timeout.").ConfigureAwait(false);
                        return null;
                    }
                    int n;
                    try { n = await read.ConfigureAwait(false); }
                    catch { return null; }
                    if (n <= 0)
                        return null;
                    _readLen = n;
                    _readPos = 0;
                }
                byte b = _readBuf[_readPos++];
                if (b == '\n')
                    break;
                // Only the 0xFF byte itself is dropped; any Telnet command bytes after it stay in
                // the line.
                if (b == 0xFF)          // Telnet IAC 바이트는 버린다
                    continue;
                // Bytes past 8192 are dropped but reading continues to the LF, so an overlong line
                // is cut short instead of being split into two commands.
                if (line.Count < 8192)  // 비정상 클라이언트의 메모리 폭주 방지
                    line.Add(b);
            }

            byte[] bytes = line.ToArray();
            bool ascii = true;
            foreach (byte b in bytes)
                if (b >= 0x80) { ascii = false; break; }
            // Pure ASCII lines decode the same in both encodings and leave _enc unchanged.
            if (ascii)
                return Encoding.ASCII.GetString(bytes);

            // Valid UTF-8 switches replies to UTF-8; otherwise the line is decoded as code page
            // 949 and replies switch to it, unless OPTS UTF8 pinned the encoding. Even when
            // pinned, a non-UTF-8 line is still decoded as code page 949.
            try
            {
                string s = Utf8Strict.GetString(bytes);
                if (!_encodingFixed)
                    _enc = Utf8;
                return s;
            }
            catch (DecoderFallbackException)
            {
                if (!_encodingFixed)
                    _enc = Cp949;
                return Cp949.GetString(bytes);
            }
        }

        /// <summary>
        /// Builds a single-line reply "code text" with CRLF, e.g. "226 Transfer complete.".
        /// </summary>
        private Task ReplyAsync(int code, string text)
        {
            return ReplyRawAsync(code.ToString(CultureInfo.InvariantCulture) + " " + text + "\r\n");
        }

        /// <summary>
        /// Encodes with the current _enc; the write isn't tied to the session's cancellation token.
        /// </summary>
        private async Task ReplyRawAsync(string text)
        {
            byte[] bytes = _enc.GetBytes(text);
            await _ctl.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        /// <summary>
        /// Converts IPv4-mapped IPv6 addresses to plain IPv4 and leaves all others unchanged.
        /// </summary>
        private static IPAddress MapIPv4(IPAddress a)
        {
            return a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
        }
    }
}
