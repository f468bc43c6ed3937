namespace OneDriveClassifier
{
    /// <summary>
    /// The values kept for one pattern name while tag strings are merged.
    /// </summary>
    public class PatternElement
    {
        public int RiskLevel { get; set; }
        public string Confidence { get; set; }
        public int count { get; set; }
        public int Monetary { get; set; }
        public string TemplateNames { get; set; }
    }
}
