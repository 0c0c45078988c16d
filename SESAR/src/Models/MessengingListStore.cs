
/*
 * Carries a key, an IV and a messages string as plain settable properties.
 */
namespace SESAR.Models
{
    public class MessengingListStore
    {
        public string Key { get; set; }
        public string IV { get; set; }
        public string Messages { get; set; }
    }
}
