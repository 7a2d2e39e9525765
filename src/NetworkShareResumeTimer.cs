/*
 * Creates a network share upload timer that also initializes resume objects after base
 * construction.
 */
namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class NetworkShareResumeTimer : NetworkShareTimer
    {
        public NetworkShareResumeTimer()
            : base()
        {
            InitializeResumeObjects();
        }
    }
}
