using System.Collections.Generic;
using System.Media;

namespace VD.Core
{
    /// <summary>
    /// The system sounds the user can choose for notifications.
    /// </summary>
    public class SoundManager
    {
        private static readonly SoundManager instance = new SoundManager();

        private SoundManager()
        {
            SystemSounds = new List<SystemSound>
            {
                System.Media.SystemSounds.Asterisk,
                System.Media.SystemSounds.Beep,
                System.Media.SystemSounds.Exclamation,
                System.Media.SystemSounds.Hand,
                System.Media.SystemSounds.Question
            }.AsReadOnly();
        }

        public static SoundManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Asterisk, Beep, Exclamation, Hand, Question: the order of the settings' sound indexes.
        /// </summary>
        public IList<SystemSound> SystemSounds { get; private set; }
    }
}
