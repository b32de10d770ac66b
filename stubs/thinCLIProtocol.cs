// Stand-in for the thin CLI library's protocol state, which talks to a server that commands other
// machines and is not served here. The adapter only passes it on, so it has no members.
namespace CommandLib
{
    public class thinCLIProtocol
    {
    }
}
