namespace BirdDatabase
{
    public class BirdInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// "code - name", as the species chooser lists and filters it.
        /// </summary>
        public string DisplayName()
        {
            return Code + " - " + Name;
        }
    }
}
