/// <summary>
/// Event codes; UpdateOptionalSucceeded takes its value from EventCode.EVENT_REQUEST_OPT_DESC.
/// </summary>
public class Def
{
    public class Event
    {
        public const int UpdateOptionalSucceeded = EventCode.EVENT_REQUEST_OPT_DESC;
    }
}
