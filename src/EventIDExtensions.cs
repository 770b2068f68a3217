/// <summary>
/// Extension helpers on ScriptQueue.EventID: ToString text, and whether the value differs from
/// EventID.None.
/// </summary>
public static class EventIDExtensions {
    public static string StrData(this ScriptQueue.EventID eid) { return eid.ToString(); }
    public static bool IsValid(this ScriptQueue.EventID eid) { return eid != ScriptQueue.EventID.None; }
}
