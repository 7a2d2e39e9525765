/*
 * Creates an HTTP server upload timer that also initializes resume objects after base
 * construction.
 */
namespace BelneLia.RALLAREX.ScheduleTimer
{
	public class HttpServerResumeTimer : HttpServerTimer
    {
        public HttpServerResumeTimer()
            : base()
        {
            InitializeResumeObjects();
        }
    }
}
