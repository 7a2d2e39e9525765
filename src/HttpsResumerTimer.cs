/*
 * Creates an HTTPS upload timer that also initializes resume objects after base construction.
 */
namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class HttpsResumerTimer : HttpsTimer
    {
        public HttpsResumerTimer()
            : base()
        {
            InitializeResumeObjects();
        }
    }
}
