/*
 * Groups four login strings as settable properties with no checks.
 */
namespace GalroVex.IPAT
{
    public class IPATSetting
    {
        public string INETID { get; set; }
        public string Id { get; set; }
        public string Password { get; set; }
        public string Pars { get; set; }
    }
}
