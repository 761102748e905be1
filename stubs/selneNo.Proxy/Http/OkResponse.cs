// Stand-in for the proxy engine's ready-made response: a status and a body, no other headers.
namespace selneNo.Proxy.Http.Responses;

public class OkResponse : Response
{
    public OkResponse(Stream body, int statusCode) : base(statusCode)
    {
        Body = body;
    }
}
