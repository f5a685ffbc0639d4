// Stand-in for the Intermec licence manager's client. No licence server can be had here:
// it always refuses, whatever it is asked.
namespace Intermec.DeviceManagement.License
{
    public class LMApi
    {
        public int GetLicenseCount(string feature, string version)
        {
            return 0;
        }
    }
}
