using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One discipline of the catalog shown in W-02: an official profile from the signed master
    /// catalog or one of the user's free disciplines (menu 4.3). The key in MainForm.disciplines
    /// is "Verband|Waffenart|Code".
    /// </summary>
    public class DisciplineProfile
    {
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Distance { get; set; }
        public string Position { get; set; }
        public string Calibers { get; set; }
        public string TimeText { get; set; }
        public string Targets { get; set; }
        public string Description { get; set; }
        public string RuleStatus { get; set; }
        public string SourceUrl { get; set; }
        public string SourceStatus { get; set; }
        public string CatalogStand { get; set; }
        public DisciplineDetailLevel DetailLevel { get; set; }
        public bool Selectable { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public int TotalShotsFired { get; set; }
        public int CountedShots { get; set; }
        public decimal MaximumResult { get; set; }
        public string ScoringMode { get; set; }
        public List<DisciplineStage> Stages { get; set; }

        public DisciplineProfile()
        {
            Stages = new List<DisciplineStage>();
        }

        /// <summary>
        /// True when series, shots per series and the maximum per shot are all known, so W-02.71
        /// to W-02.73 can be filled from the profile.
        /// </summary>
        public bool HasNumericScoring
        {
            get { return SeriesCount > 0 && ShotsPerSeries > 0 && MaxPerShot > 0; }
        }

        /// <summary>
        /// Same form as CustomDisciplineRecord.SelectionText: "Code – Name", without a dangling
        /// dash when one part is missing.
        /// </summary>
        public string SelectionText
        {
            get { return (Code + " – " + Name).Trim(' ', '–'); }
        }
    }
}
