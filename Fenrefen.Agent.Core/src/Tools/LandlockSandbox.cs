using System.Collections;
using System.Runtime.InteropServices;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The <c>__sandbox-exec</c> launcher on Linux: reads the policy from FENREFEN_SANDBOX_POLICY, confines
/// itself with Landlock (writes only beneath the policy's paths; TCP connect and bind shut when the
/// policy blocks the network; abstract Unix sockets scoped when it blocks those), starts a session of
/// its own, and becomes the program with execve, so the program's exit code is the launcher's.
/// </summary>
public static class LandlockSandbox
{
    /// <summary>The exit code of a run the sandbox can't confine (ExitCodes: sandbox unavailable).</summary>
    public const int Unavailable = 7;

    private const long SysCreateRuleset = 444, SysAddRule = 445, SysRestrictSelf = 446;
    private const uint CreateRulesetVersion = 1;
    private const int RulePathBeneath = 1;
    private const int PrSetNoNewPrivs = 38;
    private const int OPath = 0x200000, OCloexec = 0x80000;

    // Filesystem rights (ABI 1, then REFER in 2 and TRUNCATE in 3). Reads and execution aren't handled, so stay open.
    private const ulong WriteFile = 1 << 1, RemoveDir = 1 << 4, RemoveFile = 1 << 5, MakeChar = 1 << 6, MakeDir = 1 << 7,
        MakeReg = 1 << 8, MakeSock = 1 << 9, MakeFifo = 1 << 10, MakeBlock = 1 << 11, MakeSym = 1 << 12, Refer = 1 << 13, Truncate = 1 << 14;
    // Network rights (ABI 4) and scopes (ABI 6).
    private const ulong BindTcp = 1 << 0, ConnectTcp = 1 << 1, ScopeAbstractUnixSocket = 1 << 0;

    /// <summary>Device files a command writes to as a matter of course.</summary>
    private static readonly string[] WritableDevices = ["/dev/null", "/dev/zero", "/dev/full", "/dev/tty", "/dev/random", "/dev/urandom", "/dev/ptmx"];

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long Syscall(long number, nint a1, nint a2, nint a3);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long SyscallCreate(long number, ref RulesetAttr attr, nint size, nint flags);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long SyscallAddRule(long number, nint ruleset, nint type, ref PathBeneathAttr attr);

    [DllImport("libc", EntryPoint = "prctl", SetLastError = true)]
    private static extern int Prctl(int option, nint a2, nint a3, nint a4, nint a5);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "close")]
    private static extern int Close(int fd);

    [DllImport("libc", EntryPoint = "setsid")]
    private static extern int SetSid();

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);

    [DllImport("libc", EntryPoint = "execve", SetLastError = true)]
    private static extern int Execve([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] argv,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string?[] envp);

    [DllImport("libc", EntryPoint = "prctl", SetLastError = true)]
    private static extern int PrctlFilter(int option, nint mode, ref SockFprog program, nint a4, nint a5);

    [StructLayout(LayoutKind.Sequential)]
    private struct SockFilter { public ushort Code; public byte Jt; public byte Jf; public uint K; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SockFprog { public ushort Len; public nint Filter; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RulesetAttr { public ulong HandledAccessFs; public ulong HandledAccessNet; public ulong Scoped; }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PathBeneathAttr { public ulong AllowedAccess; public int ParentFd; }

    /// <summary>The kernel's Landlock ABI version; 0 where there is none (not Linux, too old, or turned off).</summary>
    public static int AbiVersion()
    {
        if (!OperatingSystem.IsLinux()) return 0;
        try { return (int)Math.Max(0, Syscall(SysCreateRuleset, 0, 0, (nint)CreateRulesetVersion)); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    /// <summary>Why a sandbox with this network choice can't run here; null when Landlock can do it.</summary>
    internal static string? WhyUnavailable(bool blockNetwork)
    {
        if (!OperatingSystem.IsLinux())
            return $"the sandbox uses Linux's Landlock, and this is {RuntimeInformation.OSDescription}.";
        var abi = AbiVersion();
        if (abi < 1)
            return "this Linux kernel has no Landlock (it needs Linux 5.13 or later with Landlock turned on, e.g. lsm=landlock); inside a container, the host's kernel decides.";
        if (blockNetwork && abi < 4)
            return $"this kernel's Landlock (ABI {abi}) can't shut the network, which needs ABI 4 (Linux 6.7); use the sandbox with the network on, or a newer kernel.";
        return null;
    }

    /// <summary>What Landlock confines here, for doctor and the runner.</summary>
    internal static string DescribeSupport()
    {
        var abi = AbiVersion();
        return $"Landlock ABI {abi}: commands change files only in the workspace, the temp folders and Fenrefen's caches"
            + (abi >= 4 ? "; TCP is shut when the network is off" : "; the network can't be shut on this kernel");
    }

    /// <summary>Kills what is left in a sandboxed command's session (its process group) after it ended.</summary>
    internal static void KillSession(int sessionId)
    {
        if (!OperatingSystem.IsWindows() && sessionId > 1)
            Kill(-sessionId, 9);
    }

    /// <summary>
    /// The launcher mode: <c>[__sandbox-exec] program args...</c>. Returns only on failure: 7 when the
    /// sandbox can't confine the run, 2 without a program or policy, 127 when the program can't be run.
    /// </summary>
    public static int RunLauncher(string[] args)
    {
        var rest = args.Length > 0 && args[0] == "__sandbox-exec" ? args[1..] : args;
        if (rest.Length == 0)
        {
            Console.Error.WriteLine("fenrefen __sandbox-exec: no program to run.");
            return 2;
        }
        var policy = SandboxPolicy.FromJson(Environment.GetEnvironmentVariable("FENREFEN_SANDBOX_POLICY"));
        if (policy is null)
        {
            Console.Error.WriteLine("fenrefen __sandbox-exec: FENREFEN_SANDBOX_POLICY is missing or isn't a policy.");
            return 2;
        }
        if (WhyUnavailable(policy.BlockNetwork) is { } why)
        {
            Console.Error.WriteLine("fenrefen: the sandbox can't run: " + why);
            return Unavailable;
        }
        if (Confine(policy) is { } problem)
        {
            Console.Error.WriteLine("fenrefen: the sandbox couldn't confine the command: " + problem);
            return Unavailable;
        }
        // Its own session, so what it leaves running can be ended with it (KillSession).
        SetSid();

        var environment = new List<string?>();
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            if ((string)e.Key != "FENREFEN_SANDBOX_POLICY")
                environment.Add($"{e.Key}={e.Value}");
        environment.Add(null);
        var program = CommandSandbox.FindExecutable(rest[0]) ?? rest[0];
        string?[] argv = [.. rest, null];
        Execve(program, argv, [.. environment]);
        Console.Error.WriteLine($"fenrefen __sandbox-exec: couldn't run {rest[0]}: {Marshal.GetLastPInvokeErrorMessage()}");
        return 127;
    }

    /// <summary>Restricts this thread (and what it execs) to the policy; null when done, else why not.</summary>
    private static string? Confine(SandboxPolicy policy)
    {
        var abi = AbiVersion();
        var fileRights = WriteFile | (abi >= 3 ? Truncate : 0);
        var dirRights = fileRights | RemoveDir | RemoveFile | MakeChar | MakeDir | MakeReg | MakeSock | MakeFifo | MakeBlock | MakeSym
            | (abi >= 2 ? Refer : 0);
        var attr = new RulesetAttr { HandledAccessFs = dirRights };
        var size = 8;
        if (abi >= 4)
        {
            size = 16;
            if (policy.BlockNetwork) attr.HandledAccessNet = BindTcp | ConnectTcp;
        }
        if (abi >= 6)
        {
            size = 24;
            if (policy.BlockUnixSockets) attr.Scoped = ScopeAbstractUnixSocket;
        }

        var ruleset = (int)SyscallCreate(SysCreateRuleset, ref attr, size, 0);
        if (ruleset < 0) return "landlock_create_ruleset failed: " + Marshal.GetLastPInvokeErrorMessage();
        try
        {
            foreach (var path in policy.WritablePaths.Where(Directory.Exists))
                if (AddRule(ruleset, path, dirRights) is { } problem) return problem;
            foreach (var device in WritableDevices.Where(File.Exists))
                AddRule(ruleset, device, fileRights);
            if (Prctl(PrSetNoNewPrivs, 1, 0, 0, 0) != 0)
                return "prctl(PR_SET_NO_NEW_PRIVS) failed: " + Marshal.GetLastPInvokeErrorMessage();
            if (Syscall(SysRestrictSelf, ruleset, 0, 0) != 0)
                return "landlock_restrict_self failed: " + Marshal.GetLastPInvokeErrorMessage();
            return policy.BlockUnixSockets ? RefuseUnixSockets() : null;
        }
        finally { Close(ruleset); }
    }

    /// <summary>
    /// Landlock scopes only abstract Unix sockets, so a seccomp filter refuses socket(AF_UNIX, ...) itself:
    /// no connecting to Docker's or an ssh-agent's socket. socketpair, which only links a process to its
    /// own children, stays open. Architectures other than x64 and arm64 get no filter.
    /// </summary>
    private static string? RefuseUnixSockets()
    {
        var (arch, socketCall) = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => (0xC000003Eu, 41u),
            Architecture.Arm64 => (0xC00000B7u, 198u),
            _ => (0u, 0u),
        };
        if (arch == 0) return null;
        const ushort Load = 0x20, JumpEqual = 0x15, JumpAtLeast = 0x35, Return = 0x06;
        const uint Allow = 0x7FFF0000, Refuse = 0x00050000 | 13; // SECCOMP_RET_ERRNO with EACCES
        SockFilter[] filter =
        [
            new() { Code = Load, K = 4 },                                   // the call's architecture
            new() { Code = JumpEqual, K = arch, Jt = 0, Jf = 5 },
            new() { Code = Load, K = 0 },                                   // the call's number
            new() { Code = JumpAtLeast, K = 0x40000000, Jt = 4, Jf = 0 },   // x32 calls: refused
            new() { Code = JumpEqual, K = socketCall, Jt = 0, Jf = 2 },
            new() { Code = Load, K = 16 },                                  // socket's domain
            new() { Code = JumpEqual, K = 1, Jt = 1, Jf = 0 },              // AF_UNIX
            new() { Code = Return, K = Allow },
            new() { Code = Return, K = Refuse },
        ];
        var handle = GCHandle.Alloc(filter, GCHandleType.Pinned);
        try
        {
            var program = new SockFprog { Len = (ushort)filter.Length, Filter = handle.AddrOfPinnedObject() };
            return PrctlFilter(22, 2, ref program, 0, 0) == 0 ? null // PR_SET_SECCOMP, SECCOMP_MODE_FILTER
                : "the seccomp filter for Unix sockets failed: " + Marshal.GetLastPInvokeErrorMessage();
        }
        finally { handle.Free(); }
    }

    private static string? AddRule(int ruleset, string path, ulong rights)
    {
        var fd = Open(path, OPath | OCloexec);
        if (fd < 0) return null; // gone since the policy was made: nothing to allow
        try
        {
            var rule = new PathBeneathAttr { AllowedAccess = rights, ParentFd = fd };
            var result = SyscallAddRule(SysAddRule, ruleset, RulePathBeneath, ref rule);
            return result == 0 ? null : $"landlock_add_rule for {path} failed: {Marshal.GetLastPInvokeErrorMessage()}";
        }
        finally { Close(fd); }
    }
}
