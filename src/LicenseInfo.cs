/*
 * Plain fields filled by Parse from a license payload; the strings default to empty, so readers
 * can use Length without a null check.
 */
namespace BeastTuner {

    public class LicenseInfo {
        public long Iat;
        public long Exp;
        public string Id = string.Empty;
        public string Name = string.Empty;
        public string Tier = string.Empty;
        public string Machine = string.Empty;
        public string Raw = string.Empty;
    }
}
