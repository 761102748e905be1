/*
 * Per-client state kept in proxy event arguments, an extension method that creates that state on
 * first use, and a holder for request headers and body.
 */
using selneNo.Proxy.EventArguments;
using selneNo.Proxy.Http;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace selneNo.Application.Features;

public class SampleClientState
{
    public StringBuilder PipelineInfo { get; } = new();
}

[ExcludeFromCodeCoverage]
public static class ProxyEventArgsBaseExtensions
{
    public static SampleClientState GetState(this ProxyEventArgsBase args)
    {
        // Creates the state only when ClientUserData is null. If ClientUserData holds another
        // type, the cast throws InvalidCastException.
        args.ClientUserData ??= new SampleClientState();
        return (SampleClientState)args.ClientUserData;
    }
}

public class CustomUserData
{
    public HeaderCollection RequestHeaders { get; set; } = null!;

    public byte[] RequestBody { get; set; } = null!;

    public string? RequestBodyString { get; set; }
}
