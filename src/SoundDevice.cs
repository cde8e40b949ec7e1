/*
 * Describes one sound device. The constructor stores its id, name, input and output counts and
 * sample rate, and read-only properties return them.
 */
namespace PELDEBEX.Library.SIP
{
    public class SoundDevice
    {
        int m_id;
        string m_name;
        uint m_input_count;
        uint m_output_count;
        uint m_sample_rate;

        /// <summary>
        /// Arguments are stored as given, with no range or null checks.
        /// </summary>
        public SoundDevice( int id, string name, uint icount, uint ocount, uint srate)
        {
            m_id = id; 
            m_name = name;
            m_input_count = icount;
            m_output_count = ocount;
            m_sample_rate = srate;
        }

        public int id { get { return m_id; } }

        public string name { get { return m_name; } }

        public uint input_count { get { return m_input_count; } }

        public uint output_count { get { return m_output_count; } }

        public uint sample_rate { get { return m_sample_rate; } }
    }
}
