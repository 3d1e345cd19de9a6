namespace Evralix.Update;

public sealed record AgentProcess(int Pid, string Version, string ExePath, DateTimeOffset StartedAt, int SessionId);

/// <summary>
/// ควบคุม "กระบวนการ" นอก updater เช่น agent/launcher ที่กำลังวิ่งในเครื่อง
///
/// แยก contract แบบนี้เพื่อให้ logic "ใครเป็น stale agent / ต้อง kill"
/// test ได้โดยไม่ต้องแตะ process จริง
///
/// สัญญา:
///  - <see cref="Kill"/> ส่ง terminate ไป — retry อยู่นอก controller
///  - <see cref="ListAgents"/> อ่านจาก OS เดี๋ยวนั้น — stateless
///  - <see cref="StartAgents"/> สตาร์ท agent ผ่าน launcher
/// </summary>
public interface IProcessController
{
    /// <summary>รายการ agent ที่กำลังรัน</summary>
    IReadOnlyList<AgentProcess> ListAgents();

    /// <summary>terminate agent ตาม pid</summary>
    bool Kill(int pid);

    /// <summary>
    /// สตาร์ท agent ผ่าน launcher คืนจำนวนที่สตาร์ทสำเร็จ
    /// </summary>
    int StartAgents(string launcherExe);

    /// <summary>
    /// รหัสจบของโปรเซส pid หรือ null ถ้ายังไม่จบ/ไม่รู้ —
    /// ให้ watchdog แยกได้ว่าปิดปกติหรือ crash
    /// </summary>
    int? ExitCodeOf(int pid);

    bool StartAgentInSession(int sessionId, string launcherExe);
}

/// <summary>
/// รหัสจบ agent → การจำแนก "terminated" / "crash"
/// </summary>
public static class AgentExitCodes
{
    public static bool IsTermination(int code)
        => code == 1
        || code == unchecked((int)0xC000013A)   // STATUS_CONTROL_C_EXIT
        || code == unchecked((int)0x40010004)   // DBG_TERMINATE_PROCESS
        || code == unchecked((int)0xFFFFFFFF);  // -1

    public static bool IsCrash(int code)
    {
        var u = (uint)code;
        if (IsTermination(code)) return false;
        return (unchecked(u & 0xF0000000) == 0xC0000000u)       // NTSTATUS failure range
            || u == 0xE06D7363                                   // MSVC C++ throw
            || u == 0x80000003                                   // STATUS_BREAKPOINT
            || u == 0xE0434352;                                  // CLR exception
    }

    /// <summary>"terminated" | "crash" — ใช้โชว์ text/dashboard แยก</summary>
    public static string ClassFromCode(int? code)
        => code is int c && IsCrash(c) ? "crash" : "terminated";
}
