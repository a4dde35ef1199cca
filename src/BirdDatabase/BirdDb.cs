using System.Collections.ObjectModel;

namespace BirdDatabase
{
    /// <summary>
    /// The species that tags may be set with.
    /// </summary>
    public class BirdDb
    {
        private Collection<BirdInfo> m_birds = new Collection<BirdInfo>();

        public Collection<BirdInfo> Birds
        {
            get
            {
                return m_birds;
            }
        }

        /// <summary>
        /// Find a bird by its code, null when unknown.
        /// </summary>
        public BirdInfo FindBird(string code)
        {
            foreach (BirdInfo b in m_birds)
            {
                if (b.Code == code)
                {
                    return b;
                }
            }
            return null;
        }
    }
}
