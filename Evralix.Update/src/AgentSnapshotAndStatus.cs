namespace Evralix.Update;

/// <summary>
/// snapshot ของ agent ณ เวลาหนึ่ง — immutable record
///
/// <para><see cref="Supervise"/>: true ถ้าต้องดูแล agent นี้อย่างต่อเนื่อง
/// (respawn เมื่อตาย / replace เมื่อ stale)</para>
/// </summary>
public sealed record AgentSnapshot(
    int Pid,
    string Version,
    bool Healthy,
    bool Busy,
    string BusyReason,
    bool Fullscreen,
    bool ConfigLoaded,
    bool CaptureStarted,
    string ByeReason,
    DateTimeOffset At,
    bool Supervise = false
);

/// <summary>
/// เหตุการณ์ของ agent — ชนิดของเหตุการณ์คู่กับ snapshot ขณะนั้น
/// </summary>
public sealed record AgentEvent(AgentEventKind Kind, AgentSnapshot Snapshot);

/// <summary>
/// สถานะ updater ปัจจุบัน — ใช้แสดงความคืบหน้าของการอัปเดต
/// พร้อมข้อความ error ถ้า fail
///
/// <para><see cref="Check"/> — ผลการเช็คกับ server แยกจาก <see cref="State"/>;
/// null = ไม่มี/ไม่เปลี่ยน</para>
///
/// <para><see cref="CheckedAtMs"/> — เวลา (ms) ของการเช็คล่าสุดที่เสร็จ</para>
/// </summary>
public sealed record UpdateStatusInfo(
    string UpdaterVersion,
    string State,
    string LastError,
    long? LastUpdateAtMs,
    string InstalledVersion,
    string? Check = null,
    long? CheckedAtMs = null
);
