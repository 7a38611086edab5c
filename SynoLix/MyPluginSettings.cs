using System.Collections.Generic;

namespace SynoLix
{
    /// <summary>
    /// Settings of a plug-in. Values: int[] {value, min, max}, string[] with the chosen item first, int, bool, string.
    /// </summary>
    public class MyPluginSettings
    {
        protected Dictionary<string, object> m_settings;

        public MyPluginSettings()
        {
            m_settings = GetDefaultSettings();
        }

        public virtual Dictionary<string, object> GetDefaultSettings()
        {
            return null;
        }

        public virtual string HumanName
        {
            get { return GetType().Name; }
        }

        /// <summary>The current values; setting replaces the values it names.</summary>
        public virtual Dictionary<string, object> Settings
        {
            get { return m_settings; }
            set
            {
                if (m_settings == null)
                    m_settings = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kvp in value)
                    m_settings[kvp.Key] = kvp.Value;
            }
        }
    }
}
