namespace SchiesssportManagerW
{
    /// <summary>
    /// One stage (Durchgang) of a fully modelled discipline profile.
    /// </summary>
    public class DisciplineStage
    {
        public string Title { get; set; }
        public string Distance { get; set; }
        public string Time { get; set; }
        public int Series { get; set; }
        public int ShotsPerSeries { get; set; }
    }
}
