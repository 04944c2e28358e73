/*
 * Names the two target environments a caller can pick: preproduction and production.
 */
namespace Eta.Domain.Enums;

public enum EtaEnvironment
{
    Preproduction,
    Production
}
