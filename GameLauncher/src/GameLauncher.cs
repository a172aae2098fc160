/*
 * Launches the game executable suspended with a process-creation mitigation policy, checks the
 * child's ASLR flags before letting it run, and can start a second copy of itself that watches the
 * game log and posts an error report. Main accepts one of three argument forms: a game directory
 * plus log file; --steam with an executable path and allowed flags; or the directory form extended
 * with --report details. It builds an attribute list, creates the process, writes a small JSON
 * evidence file and only then resumes the main thread. In report mode StartMonitor relaunches this
 * executable with --monitor, which Main routes to Monitor. Monitor tails the log through NextLine
 * while the game lives, keeps the first line IsError accepts, then rereads and redacts the whole
 * log for SendReport, which gzip-posts a hand-built JSON body over HTTPS.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public static class GameLauncher {
  /// <summary>
  /// AslrPolicy is the 64-bit value handed to the child as its creation mitigation policy.
  /// RequiredAslrFlags is a mask whose bits must all be set in the policy read back from the child.
  /// </summary>
  const ulong AslrPolicy = 0x110000UL, RequiredAslrFlags = 5U;
  /// <summary>
  /// CreateSuspended keeps the child's main thread stopped until its policy has been verified.
  /// ExtendedStartupInfo makes CreateProcessW read the attribute list from StartupInfoEx.
  /// </summary>
  const uint CreateSuspended = 4U, DetachedProcess = 8U, ExtendedStartupInfo = 0x80000U;
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool InitializeProcThreadAttributeList(IntPtr list,int count,uint flags,ref IntPtr size);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool UpdateProcThreadAttribute(IntPtr list,uint flags,IntPtr attribute,IntPtr value,IntPtr size,IntPtr previous,IntPtr returned);
  [DllImport("kernel32.dll")] static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool CreateProcessW(string application, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity,
    bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInfo process);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetProcessMitigationPolicy(IntPtr process,int policy,out uint flags,IntPtr length);
  [DllImport("kernel32.dll", SetLastError=true)] static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(IntPtr process, uint code);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Turns a false Win32 result into a Win32Exception carrying the last error, which is only
  /// meaningful for imports declared with SetLastError=true.
  /// </summary>
  static void Check(bool success, string operation) {
    if (!success) throw new Win32Exception(Marshal.GetLastWin32Error(), operation);
  }
  /// <summary>
  /// Rejects empty, relative, or quote-, CR-, LF- or NUL-containing paths, because these values are
  /// later embedded inside double quotes on command lines.
  /// </summary>
  static string FullPath(string value) {
    if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || value.IndexOfAny(new []{'"','\r','\n','\0'}) >= 0)
      throw new ArgumentException("Invalid absolute path");
    return Path.GetFullPath(value);
  }
  public static int Main(string[] args) {
    if (args.Length == 8 && args[0] == "--monitor") return Monitor(args);
    bool steam = args.Length >= 2 && args[0] == "--steam";
    // Report mode needs exactly eight arguments: directory, log, --report, an https endpoint, a
    // 36-character hex-and-dash id, a lowercase slug of up to 64 characters, then the game and
    // launcher versions.
    bool withReport = args.Length == 8 && args[2] == "--report" &&
      args[3].StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
      Regex.IsMatch(args[4], "^[0-9a-fA-F-]{36}$") && Regex.IsMatch(args[5], "^[a-z0-9][a-z0-9-]{0,63}$");
    // Exit code 64 signals bad usage, and the launcher refuses to run as anything but a 64-bit
    // process.
    if ((!steam && args.Length != 2 && !withReport) || IntPtr.Size != 8) { Console.Error.WriteLine("Expected game directory and log file (Windows x64)"); return 64; }
    IntPtr list = IntPtr.Zero, policy = IntPtr.Zero; bool hasList = false, resumed = false; ProcessInfo pi = new ProcessInfo();
    try {
      string dir, log;
      if (steam) {
        string steamExe = FullPath(args[1]);
        string name = Path.GetFileName(steamExe);
        if (!string.Equals(name, "7DaysToDie.exe", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "7DaysToDie_EAC.exe", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "7dLauncher.exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Unexpected Steam executable");
        // Every extra argument after the executable path must be one of the fixed flags, compared
        // case-insensitively; the command line built below always passes those same flags anyway.
        for (int i = 2; i < args.Length; i++) {
          string a = args[i].ToLowerInvariant();
          if (a != "-noeac" && a != "-skipintro" && a != "-skipnewsscreen=true" && a != "-discorddisabled=true" && a != "-discordfirsttimeinfoshown=true")
            throw new ArgumentException("Unsupported Steam launch argument");
        }
        dir = Path.GetDirectoryName(steamExe);
        // In this mode the log goes under local application data, named with a UTC timestamp down
        // to milliseconds, so repeated launches don't collide.
        log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher", "GameLogs", "steam-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log");
      } else {
        dir = FullPath(args[0]);
        log = FullPath(args[1]);
      }
      string exe = Path.Combine(dir, "7DaysToDie.exe");
      if (!File.Exists(exe)) throw new FileNotFoundException("Game executable missing");
      // Finding even one running process with the game's name aborts the launch; the loop only
      // disposes that first match before throwing.
      foreach (Process existing in Process.GetProcessesByName("7DaysToDie")) { existing.Dispose(); throw new InvalidOperationException("Game is already running"); }
      Directory.CreateDirectory(Path.GetDirectoryName(log));

      IntPtr size = IntPtr.Zero;
      // Called with a null list only to learn the required buffer size; this call reports failure,
      // so only a zero size is treated as an error.
      InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
      if (size == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
      list = Marshal.AllocHGlobal(size);
      policy = Marshal.AllocHGlobal(8);
      Check(InitializeProcThreadAttributeList(list, 1, 0, ref size), "InitializeProcThreadAttributeList");
      // Recorded so the finally block deletes the list only after it was actually initialized.
      hasList = true;
      Marshal.WriteInt64(policy, (long)AslrPolicy);
      Check(UpdateProcThreadAttribute(list, 0, new IntPtr(0x20007) /* PROC_THREAD_ATTRIBUTE_MITIGATION_POLICY */,
        policy, new IntPtr(8), IntPtr.Zero, IntPtr.Zero), "UpdateProcThreadAttribute");

      StartupInfoEx startup = new StartupInfoEx();
      // The size of the extended structure, together with the ExtendedStartupInfo flag, tells
      // CreateProcessW that the attribute list follows the basic fields.
      startup.info.cb = (uint)Marshal.SizeOf(typeof(StartupInfoEx));
      startup.info.flags = 0x100;
      startup.attributes = list;
      // A StringBuilder is used because CreateProcessW may write into the command-line buffer.
      StringBuilder command = new StringBuilder("\"" + exe + "\" -noeac -skipintro -skipnewsscreen=true -DiscordDisabled=true -DiscordFirstTimeInfoShown=true -logfile \"" + log + "\"");
      Check(CreateProcessW(exe, command, IntPtr.Zero, IntPtr.Zero, false,
        CreateSuspended | DetachedProcess | ExtendedStartupInfo, IntPtr.Zero, dir, ref startup, out pi), "CreateProcessW");
      // Reads the ASLR policy back from the still-suspended child; the length 4 matches the uint
      // output.
      Check(GetProcessMitigationPolicy(pi.process, 1 /* ASLR */, out uint flags, new IntPtr(4)), "GetProcessMitigationPolicy");
      if ((flags & RequiredAslrFlags) != RequiredAslrFlags) throw new InvalidOperationException("Required child ASLR policy is not active");
      // This evidence is written beside the log without a BOM and also printed to standard output.
      string evidence = "{\"pid\":" + pi.pid.ToString(CultureInfo.InvariantCulture) + ",\"creationMitigationPolicy\":\"0x110000\",\"aslrFlags\":" + flags.ToString(CultureInfo.InvariantCulture) + "}";
      File.WriteAllText(log + ".launch.json", evidence + "\n", new UTF8Encoding(false));
      // Resuming marks success: from here on the finally block no longer terminates the child.
      if (ResumeThread(pi.thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error(), "ResumeThread");
      resumed = true;
      if (withReport) StartMonitor(pi.pid, log, args);
      Console.WriteLine(evidence);
      // Only the --steam form waits for the game to exit; uint.MaxValue is an infinite wait, and
      // the same value returned signals a wait failure.
      if (steam && WaitForSingleObject(pi.process, uint.MaxValue) == uint.MaxValue)
        throw new Win32Exception(Marshal.GetLastWin32Error(), "WaitForSingleObject");
      return 0;
    } catch (Exception ex) {
      // Only the exception type and a native error code or fixed text are printed, never the
      // exception message, and exit code 1 follows.
      Console.Error.WriteLine(ex.GetType().Name + ": " + (ex is Win32Exception w ? w.NativeErrorCode.ToString(CultureInfo.InvariantCulture) : "launch rejected"));
      return 1;
    } finally {
      // A child that was created but never resumed, for example one that failed the ASLR check, is
      // killed before any of its code runs.
      if (!resumed && pi.process != IntPtr.Zero) TerminateProcess(pi.process, 1);
      if (pi.thread != IntPtr.Zero) CloseHandle(pi.thread);
      if (pi.process != IntPtr.Zero) CloseHandle(pi.process);
      if (hasList) DeleteProcThreadAttributeList(list);
      if (policy != IntPtr.Zero) Marshal.FreeHGlobal(policy);
      if (list != IntPtr.Zero) Marshal.FreeHGlobal(list);
    }
  }
  /// <summary>
  /// Starts the monitor as a detached, windowless child. Any failure is swallowed so the game
  /// launch still counts as successful.
  /// </summary>
  static void StartMonitor(uint pid, string log, string[] args) {
    try {
      string self = Process.GetCurrentProcess().MainModule.FileName;
      // Argument order matches what Monitor reads: pid, log, endpoint, id, slug, then the two
      // versions.
      string cli = "--monitor " + pid.ToString(CultureInfo.InvariantCulture) + " \"" + log + "\" \"" + QuotedArgument(args[3]) + "\" \"" + args[4] + "\" \"" + args[5] + "\" \"" + QuotedArgument(args[6]) + "\" \"" + QuotedArgument(args[7]) + "\"";
      ProcessStartInfo info = new ProcessStartInfo(self, cli);
      info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
      info.WorkingDirectory = Path.GetDirectoryName(self);
      Process.Start(info);
    } catch { }
  }
  /// <summary>
  /// Quotes are removed and trailing backslashes trimmed because a backslash just before the
  /// closing quote would escape it when the command line is parsed.
  /// </summary>
  static string QuotedArgument(string value) {
    return (value ?? "").Replace("\"", "").TrimEnd('\\');
  }
  static int Monitor(string[] args) {
    uint pid;
    Uri endpoint;
    // After valid arguments, Monitor always returns 0; reporting errors are swallowed.
    if (!uint.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out pid) || !Uri.TryCreate(args[3], UriKind.Absolute, out endpoint) ||
        endpoint.Scheme != Uri.UriSchemeHttps || !Regex.IsMatch(args[5], "^[a-z0-9][a-z0-9-]{0,63}$")) return 64;
    long offset = 0, lastLength = 0; string pending = "", message = null;
    try {
      while (GameAlive(pid)) {
        string line = NextLine(args[2], pid, ref offset, ref lastLength, ref pending);
        if (line == null) break;
        line = line.TrimEnd('\r');
        // Keeps only the first matching line, cut to 240 characters.
        if (message == null && IsError(line)) message = line.Length > 240 ? line.Substring(0, 240) : line;
      }
      string complete = ReadFullLog(args[2]);
      if (complete != null) {
        // If tailing saw no error, for example when the game exited before the first poll, the
        // complete log is scanned for the first matching line instead.
        if (message == null) using (StringReader scan = new StringReader(complete)) { string startupLine; while ((startupLine = scan.ReadLine()) != null) if (IsError(startupLine)) { message = startupLine.Length > 240 ? startupLine.Substring(0,240) : startupLine; break; } }
        if (message != null) SendReport(endpoint, args[4], args[5], args[6], args[7], Redact(message), complete);
      }
    } catch { }
    return 0;
  }
  /// <summary>
  /// Word boundaries keep text such as "Terror" from matching, while case-insensitivity lets "err"
  /// match. Any word ending in Exception also counts.
  /// </summary>
  static bool IsError(string line) { return Regex.IsMatch(line, @"\b(?:ERR|ERROR|FATAL)\b|\b[A-Za-z0-9_.]+Exception\b|NullReferenceException|MissingMethodException", RegexOptions.IgnoreCase); }
  /// <summary>
  /// Any failure, including an unknown pid, is treated as the process having exited.
  /// </summary>
  static bool GameAlive(uint pid) { try { using (Process p = Process.GetProcessById((int)pid)) return !p.HasExited; } catch { return false; } }
  /// <summary>
  /// Returns the next complete line buffered in pending, or null once the game has exited.
  /// Otherwise it re-reads the file from offset every 600 ms.
  /// </summary>
  static string NextLine(string file, uint pid, ref long offset, ref long lastLength, ref string pending) {
    while (true) {
      int end = pending.IndexOf('\n');
      if (end >= 0) { string first = pending.Substring(0, end); pending = pending.Substring(end + 1); return first; }
      if (!GameAlive(pid)) return null;
      try { using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        // If the file got shorter than the read offset or its previous length, it is treated as
        // rewritten and reading restarts from the start.
        if (stream.Length < offset || (lastLength > 0 && stream.Length < lastLength)) { offset = 0; pending = ""; }
        stream.Position = offset; byte[] bytes = new byte[65536]; int read;
        // pending is capped at its last 1,048,576 characters, so a huge line without a newline
        // cannot grow without bound.
        while ((read = stream.Read(bytes, 0, bytes.Length)) > 0) { pending += Encoding.UTF8.GetString(bytes, 0, read); offset += read; if (pending.Length > 1048576) pending = pending.Substring(pending.Length - 1048576); }
        lastLength = stream.Length; } } catch (IOException) { }
      Thread.Sleep(600);
    }
  }

  static string ReadFullLog(string file) {
    try { using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
      // Empty logs and logs over 64 MiB return null, so no report is sent for them.
      if (stream.Length < 1 || stream.Length > 67108864) return null;
      byte[] bytes = new byte[(int)stream.Length]; int total = 0, read;
      while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0) total += read;
      return Redact(Encoding.UTF8.GetString(bytes, 0, total));
    } } catch { return null; }
  }
  static void SendReport(Uri endpoint, string installationId, string profileId, string gameVersion, string launcherVersion, string message, string log) {
    StringBuilder json = new StringBuilder();
    json.Append("{\"installationId\":\"").Append(JsonEscape(installationId)).Append("\",\"profileId\":\"").Append(JsonEscape(profileId));
    json.Append("\",\"gameVersion\":\"").Append(JsonEscape(gameVersion)).Append("\",\"launcherVersion\":\"").Append(JsonEscape(launcherVersion));
    json.Append("\",\"category\":\"game-log\",\"message\":\"").Append(JsonEscape(message)).Append("\",\"log\":\"").Append(JsonEscape(log)).Append("\"}");
    byte[] payload = Encoding.UTF8.GetBytes(json.ToString()), compressed;
    using (MemoryStream output = new MemoryStream()) {
      using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal, true)) gzip.Write(payload, 0, payload.Length);
      compressed = output.ToArray();
    }
    // Up to three attempts, stopping at the first 2xx response. A throwing attempt waits 600,
    // 1200, then 1800 ms, while a non-2xx response that does not throw moves on without a pause.
    for (int attempt = 0; attempt < 3; attempt++) try {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
      request.Method = "POST"; request.ContentType = "application/json"; request.Headers[HttpRequestHeader.ContentEncoding] = "gzip";
      request.ContentLength = compressed.Length; request.Timeout = 120000; request.ReadWriteTimeout = 120000; request.AllowAutoRedirect = false;
      using (Stream stream = request.GetRequestStream()) stream.Write(compressed, 0, compressed.Length);
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300) break;
    } catch { Thread.Sleep(600 * (attempt + 1)); }
  }
  static string Redact(string line) {
    // Example: C:\Users\someone\AppData becomes <user-path>\AppData, and a /home/ path segment is
    // replaced the same way.
    line = Regex.Replace(line, @"[A-Z]:\\Users\\[^\\\s]+", "<user-path>", RegexOptions.IgnoreCase);
    line = Regex.Replace(line, @"/home/[^/\s]+", "<user-path>", RegexOptions.IgnoreCase);
    // Example: "token: abc123," becomes "token=[redacted],", since the value ends at whitespace, a
    // comma or a semicolon.
    return Regex.Replace(line, @"\b(password|passwd|token|secret|authorization)\b\s*[:=]\s*[^\s,;]+", "$1=[redacted]", RegexOptions.IgnoreCase);
  }
  static string JsonEscape(string value) {
    StringBuilder text = new StringBuilder();
    foreach (char c in value) {
      switch (c) {
        case '"': text.Append("\\\""); break; case '\\': text.Append("\\\\"); break;
        case '\n': text.Append("\\n"); break; case '\r': text.Append("\\r"); break;
        case '\t': text.Append("\\t"); break; default: text.Append(c < ' ' ? ' ' : c); break;
      }
    }
    return text.ToString();
  }
  /// <summary>
  /// Filled in by CreateProcessW; both handles are closed in Main's finally block.
  /// </summary>
  struct ProcessInfo { public IntPtr process; public IntPtr thread; public uint pid; public uint tid; }
  /// <summary>
  /// Sequential Unicode layout mirroring the Win32 startup structure that CreateProcessW reads.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct StartupInfo { public uint cb; public string reserved, desktop, title;
    public uint x,y,xSize,ySize,xChars,yChars,fill,flags; public ushort show,reserved2; public IntPtr reservedPtr,inHandle,outHandle,errHandle; }
  struct StartupInfoEx { public StartupInfo info; public IntPtr attributes; }
}
