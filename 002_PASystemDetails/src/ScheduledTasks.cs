/*
 * Describes one scheduled task: its name, status, last run time and last result, all kept as text.
 */
namespace PASystemDetails
{
    public class ScheduledTasks
    {
        public string task_name;
        public string status;
        public string last_run_time;
        public string last_result;
        public string complete_code;
    }
}
