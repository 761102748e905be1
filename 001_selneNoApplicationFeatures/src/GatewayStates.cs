/*
 * Modes the gateway manager switches between when choosing proxy handlers.
 */
namespace selneNo.Application.Features;

public enum GatewayStates
{
    Default,
    Refusal,
    Cache
}
