/*
 * Declares an empty internal class whose only member is a parameterless constructor.
 */
namespace Quarino.Httpd
{
    internal class SessionMarker
    {
        public SessionMarker() { }
    }
}
