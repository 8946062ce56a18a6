namespace Quadatec.Setup {
    /// <summary>
    /// A skill folder selected by the user, with the external runtimes it needs (Python, Pandoc).
    /// </summary>
    public class DetectedSkill {
        public string Name       { get; set; }
        public string SourcePath { get; set; }
        /// <summary>
        /// These flags record which helper runtimes the skill needs; both can be true.
        /// </summary>
        public bool   NeedsPython  { get; set; }
        public bool   NeedsPandoc  { get; set; }
        public bool   IsDirectory  { get; set; }
    }
}
