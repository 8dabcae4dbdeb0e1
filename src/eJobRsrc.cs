/*
 * Defines four eJobRsrc values, 1 to 4; zero, the enum's default, matches no member.
 */
namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public enum eJobRsrc
    {
        Default1 = 1,
        Default2 = 2,
        Default3 = 3,
        Default4 = 4
    }

}
