/*
 * Declares two parallel enums, for environment type and environment name, each with the same five
 * values.
 */
namespace GalsaLia.EmailManager
{
    public enum EnvironmentType
    {
        Undefined,
        Local,
        CI,
        Staging,
        Production
    }

    public enum EnvironmentName
    {
        Undefined,
        Local,
        CI,
        Staging,
        Production
    }
}
