/*
 * Turns desktop events into a timeline of typed periods. Each event opens a period that lasts
 * until the next event. A leading period fills the time from midnight of the first event's day,
 * and a trailing period runs either to now or to the end of the last event's day. ProcessData
 * builds this raw list, labels each event through GetActivityType, and passes the list to
 * MergeAdjacentMetrics, which joins consecutive periods of the same type.
 */
using Models.Dto;

namespace WSM.Helpers
{
    public static class UserActivityProcessor
    {
        /// <summary>
        /// Returns an empty list for empty input, because every block below is guarded by a count
        /// check. Example for a past day: Login at 09:00, idle detected at 12:00 and Login at 12:30
        /// give LoggedOff 9h, Active 3h, Idle 30m, then Active 11h30m to midnight.
        /// </summary>
        public static List<ActivityMetric> ProcessData(List<Models.WorkspaceActivity> activities)
        {
            // First we make sure the data is ordered ascending from when the activity occurred
            List<Models.WorkspaceActivity> sortedActivities = activities.OrderBy(a => a.ActivityTime).ToList();

            // List to store the metrics we will calculate
            List<ActivityMetric> metrics = new List<ActivityMetric>();

            // Current date and time, used to close off the final period when the data ends today
            DateTime today = DateTime.Now;

            // That below date is the oldest of all the data we have so we will set that as the start date
            DateTime startDate = sortedActivities.FirstOrDefault()?.ActivityTime.Date ?? DateTime.Today;
            DateTime currentDateTime = sortedActivities.FirstOrDefault()?.ActivityTime ?? startDate;

            // If we have any data
            if (sortedActivities.Count > 0)
            {
                // The time from the start date to the first recorded change is either Logged Off or Idle,
                // as a user would only become active by logging in or resuming activity on the WorkSpace
                var firstActivity = sortedActivities.First();
                var timeFromStartToFirst = firstActivity.ActivityTime - startDate;

                // If its logged off then there would have been an idle event before that and vice versa
                var firstActivityType = GetActivityType(firstActivity.Activity) == "Active" ? "LoggedOff" : "Idle";
                metrics.Add(new ActivityMetric
                {
                    ActivityType = firstActivityType,
                    ActivityStart = startDate,
                    Duration = timeFromStartToFirst
                });
            }

            // Now we work through the records one at a time, calculating the timespan between events to determing
            // how long each activity was either in logged on and active or idle
            for (int i = 0; i < sortedActivities.Count - 1; i++)
            {
                var current = sortedActivities[i];
                var next = sortedActivities[i + 1];

                // Each period runs from one event to the next, so it can span midnight when
                // consecutive events fall on different days.
                var duration = next.ActivityTime - current.ActivityTime;

                var activityType = GetActivityType(current.Activity);
                metrics.Add(new ActivityMetric { ActivityType = activityType, ActivityStart = current.ActivityTime, Duration = duration });
            }

            // Now, if we have any value here at all...
            if (sortedActivities.Count > 0)
            {
                var lastActivity = sortedActivities.Last();
                // The final period ends now when the last event happened today, and otherwise at
                // the midnight after the last event's day.
                DateTime endDate = lastActivity.ActivityTime.Date == today.Date ? today : lastActivity.ActivityTime.Date.AddDays(1);

                // Handle the last period from the last activity to endDate
                var duration = endDate - lastActivity.ActivityTime;
                metrics.Add(new ActivityMetric
                {
                    ActivityType = GetActivityType(lastActivity.Activity),
                    ActivityStart = lastActivity.ActivityTime,
                    Duration = duration
                });

                // Handle the remaining time if the data ends before endDate
                if (lastActivity.ActivityTime.Date == today.Date && endDate != lastActivity.ActivityTime.Date.AddDays(1))
                {
                    var remainingTime = lastActivity.ActivityTime.Date.AddDays(1) - endDate;
                    metrics.Add(new ActivityMetric
                    {
                        ActivityType = "Future",
                        Duration = remainingTime
                    });
                }
            }

            return MergeAdjacentMetrics(metrics);
        }

        /// <summary>
        /// Makes a single pass, carrying one metric forward and adding each following duration into
        /// it while the type stays the same. A change of type emits the carried metric and starts a
        /// new one. Example: Active 1h, Active 2h, Idle 30m becomes Active 3h, Idle 30m.
        /// </summary>
        public static List<ActivityMetric> MergeAdjacentMetrics(List<ActivityMetric> metrics)
        {
            var mergedMetrics = new List<ActivityMetric>();

            if (metrics.Count == 0)
            {
                return mergedMetrics;
            }

            var currentMetric = metrics[0];
            for (int i = 1; i < metrics.Count; i++)
            {
                if (metrics[i].ActivityType == currentMetric.ActivityType)
                {
                    currentMetric.Duration += metrics[i].Duration;
                }
                else
                {
                    mergedMetrics.Add(currentMetric);
                    currentMetric = metrics[i];
                }
            }
            mergedMetrics.Add(currentMetric); // Add the last metric

            return mergedMetrics;
        }

        public static string GetActivityType(string activityDescription)
        {
            // Matching is exact and case-sensitive, and any text other than these three events
            // counts as Active.
            return activityDescription switch
            {
                "User Logoff" => "LoggedOff",
                "User Login" => "Active",
                "idle detected" => "Idle",
                _ => "Active",
            };
        }
    }
}
