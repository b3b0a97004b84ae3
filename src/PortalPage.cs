/*
 * Enumerates seven portal pages; Entry is the enum's zero, default value.
 */
namespace FentaTra
{
    public enum PortalPage { Entry, Login, Register, Profile, Settings, Online, Controls }
}
