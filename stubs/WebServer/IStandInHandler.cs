// Stand-in for the remote web servers the program talks to (its own site, update, licence,
// video and feed hosts): part of the stand-in web server in stubs/WebServer.
namespace WebServer
{
    /// <summary>
    /// Answers some requests. Every public class implementing it in this assembly (with a public
    /// parameterless constructor) is found by reflection and asked in turn; the first that
    /// returns true has answered. Unanswered requests are served from the catalog folder.
    /// </summary>
    public interface IStandInHandler
    {
        /// <summary>
        /// Fills <paramref name="response"/> and returns true when the request is this handler's.
        /// </summary>
        bool Handle(StandInRequest request, StandInResponse response);
    }
}
