// Stand-in for the server's entity classes (CvEntitiesMsg), which can't be had here.
namespace CvEntitiesMsg
{
    /// <summary>
    /// A client known to the server.
    /// </summary>
    public class ClientEntity
    {
        public int clientId;
    }
}
