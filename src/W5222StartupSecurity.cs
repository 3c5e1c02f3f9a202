namespace SchiesssportManagerW
{
    internal static class W5222StartupSecurity
    {
        /// <summary>
        /// Menu 11.11. The German text is the key of its translations in the program text table.
        /// </summary>
        internal static void ShowOwnMatter(MainForm owner)
        {
            W500Localization.ShowMessage(owner, W500Localization.ProgramText("SCHIESSSPORT-MANAGER - IN EIGENER SACHE\r\n\r\nW: Vereins-, Trainings- und Wettkampfsoftware.\r\nM: persönliche mobile Schützen-App.\r\nW-L: kompakte Lightversion für kleine Freundschaftsschießen.\r\n\r\nSicherheitsvorteil: automatische geprüfte Sicherung beim Programmstart - bei Datenänderungen und spätestens nach 14 Tagen. Manuelle Sicherungen bleiben zusätzlich möglich."),
                W500Localization.ProgramText("11.11 In eigener Sache"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
