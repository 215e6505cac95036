/*
 * Serves the cost-optimiser analysis views from the Hours and DirectoryWorkspaces tables, and a
 * twelve-month service cost history from AWS Cost Explorer. Each database method creates and
 * disposes its own WsmContext from the injected factory, so calls share no context or tracked
 * entities. Monthly use is projected as integer billable hours per day so far, times the days in
 * the fetch month, and then compared with the workspace's UsageThreshold.
 * GetAnalysisRecommendationData (in SQL) and AnalyserSummary (in memory) word their
 * recommendations with the same ALWAYS_ON and AUTO_STOP rules. CostSummary walks month by month
 * and hands each month to CostSummaryForMonth, which persists that month's row.
 */
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System.Runtime.CompilerServices;
using Utilities;

namespace Services
{
    public partial class CostOptimiserService : ICostOptimiserService
    {
        /// <summary>
        /// Each public database method creates its own short-lived context from this factory inside
        /// a using block.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Only CostSummaryHighlight uses this, to record the exceptions it catches.
        /// </summary>
        private readonly ILoggingService _loggingService;

        public CostOptimiserService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns one page of each workspace's most recent Hours row, mapped to a DTO with its
        /// cost and an HTML efficiency badge, plus the total matching count for the pager. Two
        /// queries run on the same context: the page query, and a count query that shares its CTEs
        /// and search filter, so TotalRecords agrees with what can be paged through.
        /// </summary>
        public async Task<WsmPaginatedResponse<CostOptimisationHoursDto>> GetAnalysisHourData(CostOptimiserDataRequest request)
        {
            WsmPaginatedResponse<CostOptimisationHoursDto> response = new WsmPaginatedResponse<CostOptimisationHoursDto>();
            using (var db = _contextFactory.CreateDbContext())
            {
                // A null or blank search becomes an empty string, which the SQL treats as no
                // filter. Lower-casing here pairs with LOWER() in the query, so matching ignores
                // case.
                var search = request.Filter.Search?.Trim()?.ToLower() ?? "";

                // LatestDates keeps only workspaces listed in DirectoryWorkspaces and finds each
                // one's newest DateFetched. LatestHours joins back on that exact timestamp and
                // derives EfficiencyStatus, so a search can match the words Optimised or
                // Inefficient as well as a workspace ID. ALWAYS_ON rows are Inefficient when
                // projected use is at or below the threshold. Other rows are Inefficient when
                // current hours exceed the threshold or the projection does. Projection-based
                // flags apply only from the 10th of the current month, per GETDATE().
                var rawSqlQuery = @"
                    WITH LatestDates AS (
                        SELECT 
                            dw.WorkSpId,
                            MAX(h.DateFetched) AS LatestDate
                        FROM 
                            DirectoryWorkspaces dw
                        JOIN 
                            Hours h ON dw.WorkSpId = h.WorkspaceID
                        GROUP BY 
                            dw.WorkSpId
                    ),
                    LatestHours AS (
                        SELECT 
                            h.*,
                            CASE 
                                WHEN (h.InitialMode = 'ALWAYS_ON' OR h.NewMode = 'ALWAYS_ON') THEN 
                                    CASE
                                        WHEN ((h.BillableHours / DAY(CAST(h.DateFetched AS datetime))) * DAY(EOMONTH(CAST(h.DateFetched AS datetime)))) <= h.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 THEN 'Inefficient'
                                        ELSE 'Optimised'
                                    END
                                ELSE
                                    CASE
                                        WHEN h.BillableHours > h.UsageThreshold THEN 'Inefficient'
                                        WHEN ((h.BillableHours / DAY(CAST(h.DateFetched AS datetime))) * DAY(EOMONTH(CAST(h.DateFetched AS datetime)))) > h.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 THEN 'Inefficient'
                                        ELSE 'Optimised'
                                    END
                            END AS EfficiencyStatus
                        FROM 
                            Hours h
                        JOIN 
                            LatestDates ld ON h.WorkspaceID = ld.WorkSpId AND h.DateFetched = ld.LatestDate
                    )

                    -- Paginated results query
                    SELECT 
                        lh.*
                    FROM 
                        LatestHours lh
                    WHERE 
                        (@Search = '' OR 
                        LOWER(lh.WorkspaceID) LIKE '%' + @Search + '%' OR
                        LOWER(lh.EfficiencyStatus) LIKE '%' + @Search + '%')
                    ORDER BY 
                        lh.WorkspaceID
                    OFFSET @Offset ROWS
                    FETCH NEXT @Limit ROWS ONLY;";

                // Calculate the offset for pagination
                var offset = (request.PageNumber - 1) * request.RecordsDisplayed;
                // Pages are 1-based: page 3 with 25 rows per page gives offset 50 and limit 25.
                // SQL Server rejects a negative OFFSET or a FETCH count below 1, so PageNumber
                // must be at least 1 and RecordsDisplayed positive.
                var limit = request.RecordsDisplayed;

                // The search, offset and limit go in as SqlParameters rather than being joined
                // into the SQL text, and OFFSET/FETCH pages over the query's WorkspaceID ordering.
                List<Hours> hours = await db.Hours
                    .FromSqlRaw(rawSqlQuery,
                        new Microsoft.Data.SqlClient.SqlParameter("@Search", search),
                        new Microsoft.Data.SqlClient.SqlParameter("@Offset", offset),
                        new Microsoft.Data.SqlClient.SqlParameter("@Limit", limit))
                    .ToListAsync();

                // Cost shows MonthlyCost for rows that are or became ALWAYS_ON, and TotalCost
                // otherwise, prefixed with a dollar sign. Projection restates the SQL
                // EfficiencyStatus as its Optimised condition and renders it as an HTML span; its
                // day-10 test reads the application clock, where the SQL reads the database's.
                // Integer division applies: 50 hours fetched on the 15th of a 30-day month
                // projects to (50 / 15) * 30 = 90, so with a threshold of 80 a non-ALWAYS_ON row
                // shows Inefficient from the 10th.
                List<CostOptimisationHoursDto> hoursProcessed = hours.Select(x => new CostOptimisationHoursDto
                {
                    WorkspaceId = x.WorkspaceID,
                    Cost = x.InitialMode == "ALWAYS_ON" || x.NewMode == "ALWAYS_ON" ? "$" + x.MonthlyCost : "$" + x.TotalCost,
                    InitialMode = x.InitialMode,
                    BillableHours = x.BillableHours,
                    Directory = x.Directory,
                    UsuageThreshold = x.UsageThreshold,
                    Projection = ((x.InitialMode != "ALWAYS_ON" && x.NewMode != "ALWAYS_ON") && (x.BillableHours <= x.UsageThreshold) && ((x.BillableHours / x.DateFetched.Day) * DateTime.DaysInMonth(x.DateFetched.Year, x.DateFetched.Month) <= x.UsageThreshold || DateTime.Today.Day < 10)) || ((x.InitialMode == "ALWAYS_ON" || x.NewMode == "ALWAYS_ON") && ((x.BillableHours / x.DateFetched.Day) * (DateTime.DaysInMonth(x.DateFetched.Year, x.DateFetched.Month)) > x.UsageThreshold || DateTime.Today.Day < 10)) ? "<span class=\"text-success\"><i class=\"fa-duotone fa-cloud-check\"></i> Optimised</span>" : "<span class=\"text-danger\"><i class=\"fa-solid fa-cloud-xmark\"></i> Inefficient</span>",
                    ChangeReported = x.ChangeReported,
                    NewMode = x.NewMode
                }).ToList();

                // The count query repeats the page query's CTEs and WHERE clause without
                // OFFSET/FETCH, so any change to the filter or status rules has to be made in both
                // strings.
                rawSqlQuery = @"
                    WITH LatestDates AS (
                        SELECT 
                            dw.WorkSpId,
                            MAX(h.DateFetched) AS LatestDate
                        FROM 
                            DirectoryWorkspaces dw
                        JOIN 
                            Hours h ON dw.WorkSpId = h.WorkspaceID
                        GROUP BY 
                            dw.WorkSpId
                    ),
                    LatestHours AS (
                        SELECT 
                            h.*,
                            CASE 
                                WHEN (h.InitialMode = 'ALWAYS_ON' OR h.NewMode = 'ALWAYS_ON') THEN 
                                    CASE
                                        WHEN ((h.BillableHours / DAY(CAST(h.DateFetched AS datetime))) * DAY(EOMONTH(CAST(h.DateFetched AS datetime)))) <= h.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 THEN 'Inefficient'
                                        ELSE 'Optimised'
                                    END
                                ELSE
                                    CASE
                                        WHEN h.BillableHours > h.UsageThreshold THEN 'Inefficient'
                                        WHEN ((h.BillableHours / DAY(CAST(h.DateFetched AS datetime))) * DAY(EOMONTH(CAST(h.DateFetched AS datetime)))) > h.UsageThreshold 
                                            AND DAY(GETDATE()) >= 10 THEN 'Inefficient'
                                        ELSE 'Optimised'
                                    END
                            END AS EfficiencyStatus
                        FROM 
                            Hours h
                        JOIN 
                            LatestDates ld ON h.WorkspaceID = ld.WorkSpId AND h.DateFetched = ld.LatestDate
                    )
                    SELECT COUNT(*) AS 'Value'
                    FROM LatestHours lh
                    WHERE 
                        (@Search = '' OR 
                        LOWER(lh.WorkspaceID) LIKE '%' + @Search + '%' OR
                        LOWER(lh.EfficiencyStatus) LIKE '%' + @Search + '%');";

                // SqlQueryRaw<int> maps a single scalar column that must be named Value, hence the
                // alias; if no row comes back, FirstOrDefault yields 0.
                List<int> queryOutput = await db.Database
                    .SqlQueryRaw<int>(rawSqlQuery,
                        new Microsoft.Data.SqlClient.SqlParameter("@Search", search))
                    .ToListAsync();

                response.TotalRecords = queryOutput.FirstOrDefault();
                // RecordsDisplayed echoes the requested page size, not the number of rows
                // returned, which can be fewer on the last page.
                response.RecordsDisplayed = limit;
                response.Result = hoursProcessed;
            }
            return response;
        }

        /// <summary>
        /// Builds text recommendations in SQL for workspaces on each directory's latest fetch day.
        /// LastRecords takes each directory's newest DateFetched. WorkspaceHours then keeps every
        /// Hours row on that calendar date, not just that exact timestamp, for workspaces listed in
        /// DirectoryWorkspaces.
        /// </summary>
        public async Task<List<CostOptimisationRecommendationDto>> GetAnalysisRecommendationData()
        {
            List<CostOptimisationRecommendationDto> result = new List<CostOptimisationRecommendationDto>();

            using (var db = _contextFactory.CreateDbContext())
            {
                // Define raw SQL query string
                var rawSqlQuery = $@"WITH LastRecords AS (
                    SELECT 
                        h.Directory,
                        MAX(h.DateFetched) AS LastDateFetched
                    FROM 
                        Hours h
                    GROUP BY 
                        h.Directory
                ),
                WorkspaceHours AS (
                    SELECT 
                        dw.DirectoryId,
                        dw.WorkSpId,
                        h.WorkspaceID,
                        h.BillableHours,
                        h.DateFetched,
                        h.InitialMode,
                        h.NewMode,
                        h.UsageThreshold,
                        h.ChangeReported
                    FROM 
                        DirectoryWorkspaces dw
                    INNER JOIN 
                        Hours h ON dw.WorkSpId = h.WorkspaceID
                    INNER JOIN 
                        LastRecords lr ON h.Directory = lr.Directory AND CONVERT(date, h.DateFetched) = CONVERT(date, lr.LastDateFetched)
                ),
                AnalysisData AS (
                    SELECT 
                        wh.WorkspaceID,
                        wh.InitialMode,
                        wh.NewMode,
                        wh.UsageThreshold,
                        wh.ChangeReported,
                        wh.BillableHours,
                        wh.BillableHours / DAY(wh.DateFetched) AS MonthUseToDate,
                        DAY(EOMONTH(wh.DateFetched)) AS DaysInMonth,
                        (wh.BillableHours / DAY(wh.DateFetched)) * DAY(EOMONTH(wh.DateFetched)) AS ProjectedUse
                    FROM 
                        WorkspaceHours wh
                )
                SELECT 
                    ad.WorkspaceID,
                    CASE
                        WHEN (ad.InitialMode = 'ALWAYS_ON' OR ad.NewMode = 'ALWAYS_ON') AND ad.ProjectedUse <= ad.UsageThreshold THEN
                            CASE 
                                WHEN ad.ChangeReported = 'Skipped' THEN 'A TAG has been added to prevent optimization.  Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                                ELSE 'Change Mode to AUTO_STOP.  Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                            END
                        WHEN ad.InitialMode = 'AUTO_STOP' AND ad.NewMode = 'AUTO_STOP' AND ad.ProjectedUse >= ad.UsageThreshold THEN
                            'Change Mode to ALWAYS_ON. Projected use for month is ' + CAST(ad.ProjectedUse AS VARCHAR) + ' hours.'
                        ELSE NULL
                    END AS ChangeReported
                FROM 
                    AnalysisData ad
                WHERE 
                    (ad.InitialMode = 'ALWAYS_ON' OR ad.NewMode = 'ALWAYS_ON') AND ad.ProjectedUse <= ad.UsageThreshold
                    OR (ad.InitialMode = 'AUTO_STOP' AND ad.NewMode = 'AUTO_STOP' AND ad.ProjectedUse >= ad.UsageThreshold)
                ";

                // Rows that are or became ALWAYS_ON, with a projection at or below UsageThreshold,
                // get an AUTO_STOP suggestion, or a tag message when ChangeReported is Skipped.
                // Rows that stayed on AUTO_STOP, with a projection at or above the threshold, get
                // an ALWAYS_ON suggestion. Because AND binds tighter than OR, the WHERE clause
                // repeats exactly these two CASE conditions, so ELSE NULL never reaches the
                // results. The string has no interpolation holes, so the query carries no
                // parameters.
                result = await db.Database
                    .SqlQuery<CostOptimisationRecommendationDto>(FormattableStringFactory.Create(rawSqlQuery))
                    .ToListAsync();
            }

            return result;
        }

        /// <summary>
        /// Makes sure a persisted CostSummary row exists for each month from the earliest Hours
        /// fetch onward, then returns every stored row. The cursor starts on the last day of the
        /// first fetch month and steps with AddMonths(1), which can pull the day back: a 31st
        /// becomes the 28th in February and stays there. Only Year and Month are passed on, and
        /// CostSummaryForMonth works out the month's last day itself.
        /// </summary>
        public async Task<List<CostSummary>> CostSummary()
        {
            //Values to calculate for all workspaces - AutoChanged, WorkSpaces, TotalHours, ACtualCost, Hourly, Monthly
            //Values to calulte for Not Optimised -ChangePending, Orphaned, OtpimisedCost, NotOptimised, Disabled, Savings, AutoStopHours
            //Value to calculate for no usage - Unused

            //The charts are calulated on the hours we report upon.
            //Year/month selection is based upon the date the analyser was run - which is actually the next month.  So if we run the analyser on the January its actually doing the December hours.

            List<CostSummary> summaries = new List<CostSummary>();

            using (var db = _contextFactory.CreateDbContext())
            {
                // With no Hours rows at all, an empty list is returned even if CostSummaries
                // already holds rows.
                Hours firstHour = await db.Hours.OrderBy(x => x.DateFetched).FirstOrDefaultAsync();
                if (firstHour == null)
                {
                    return new List<CostSummary>();
                }

                int lastDayFistMonth = DateTime.DaysInMonth(firstHour.DateFetched.Year, firstHour.DateFetched.Month); //Cost summaries always takes the start date of the hours alanysed.
                DateTime fetchDate = new DateTime(firstHour.DateFetched.Year, firstHour.DateFetched.Month, lastDayFistMonth);
                // The loop stops once the cursor reaches today, so the current month is processed
                // only when the cursor's day falls before today's date.
                while (fetchDate < DateTime.Today)
                {
                    // Months already stored are skipped inside CostSummaryForMonth, so repeated
                    // calls only fill in missing months.
                    await CostSummaryForMonth(db, fetchDate.Year, fetchDate.Month); //CostSummaryForMonth will fetch data based upon the fetchdate.
                    fetchDate = fetchDate.AddMonths(1);
                }

                // Every stored row is returned, with no ordering applied, including rows outside
                // the months just walked.
                summaries = await db.CostSummaries.ToListAsync();
            }

            return summaries;
        }

        /// <summary>
        /// Asks AWS Cost Explorer for the SERVICE dimension values in the window, and for the
        /// monthly blended cost of the one service named by metric. The window runs from the first
        /// of the month eleven months ago to today, so it covers twelve calendar months, including
        /// the current partial one.
        /// </summary>
        public async Task<CostHistory> CostHistory(string metric)
        {
            CostHistory result = new CostHistory();

            DateTime startDate = DateTime.Today.AddMonths(-11);

            int month = startDate.Month;
            int year = startDate.Year;

            string startDateString = year.ToString() + "-" + month.ToString("00") + "-01";

            DateInterval period = new DateInterval
            {
                Start = startDateString,
                End = DateTime.Today.ToString("yyyy-MM-dd")
            };

            // The client is built with the SDK's default configuration, so credentials and region
            // come from the environment.
            AmazonCostExplorerClient costExplorerClient = new AmazonCostExplorerClient();

            var getDimensionValuesReq = new GetDimensionValuesRequest
            {
                Context = "COST_AND_USAGE",
                Dimension = "SERVICE",
                TimePeriod = period
            };

            GetDimensionValuesResponse dimResponse = await costExplorerClient.GetDimensionValuesAsync(getDimensionValuesReq);
            // Metrics lists every service with cost data in the window, whatever metric was
            // requested.
            result.Metrics = dimResponse.DimensionValues.Select(x => x.Value).ToList();

            // Limits the cost-and-usage query to the single service named by metric.
            DimensionValues Dims = new DimensionValues
            {
                Key = "SERVICE",
                Values = new List<string> { metric }
            };

            Expression Expression = new Expression
            {
                Dimensions = Dims
            };

            GetCostAndUsageRequest request = new GetCostAndUsageRequest
            {
                TimePeriod = period,
                Granularity = "Monthly",
                Filter = Expression,
                Metrics = new List<string> { "BLENDED_COST" }
            };
            GetCostAndUsageResponse response = await costExplorerClient.GetCostAndUsageAsync(request);

            List<YearView> yearviews = new List<YearView>();

            int order = 1;
            // Each result period is labelled by counting months forward from startDate, which
            // relies on one period per month coming back in chronological order. startDate is
            // today minus eleven months, so Date carries that day of the month rather than the
            // 1st. Total.FirstOrDefault() picks the only metric requested, BLENDED_COST, and the
            // amount is rounded to two decimals.
            foreach (var item in response.ResultsByTime)
            {
                YearView yearview = new YearView
                {
                    Order = order,
                    Month = startDate.Month,
                    Year = startDate.Year,
                    Date = startDate,
                    Cost = Math.Round(Convert.ToDecimal(item.Total.FirstOrDefault().Value.Amount), 2)
                };
                yearviews.Add(yearview);
                startDate = startDate.AddMonths(1);
                order++;
            }

            result.Message = "OK";
            result.YearView = yearviews;
            return result;
        }

        /// <summary>
        /// Works out the same recommendation wording as GetAnalysisRecommendationData in memory,
        /// but only from Hours rows flagged DorlafenCostOptimiser, and also returns every matched
        /// Hours row. Each directory's newest flagged fetch sets the day, and each of its
        /// workspaces is then looked up on that calendar date. This issues one query per directory
        /// and one per workspace.
        /// </summary>
        public async Task<AnalyserSummary> AnalyserSummary()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                List<Models.Directory> directories = db.Directories.ToList();

                List<Hours> hours = new List<Hours>();
                // Recommendation entries are Hours objects holding only WorkspaceID and the
                // message in ChangeReported; they are never added to the context.
                List<Hours> recomendations = new List<Hours>();

                foreach (var directory in directories)
                {
                    // A directory with no flagged Hours rows contributes nothing to either list.
                    Hours latestDirectoryDay = await db.Hours.OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync(x => x.Directory == directory.DirectoryId && x.DorlafenCostOptimiser == true);
                    if (latestDirectoryDay != null)
                    {
                        DateTime lastDate = latestDirectoryDay.DateFetched.Date;

                        //Making sure we have the most recent workspace day as we cannot assume all workspaces are populated.
                        List<string> directoryWS = await db.DirectoryWorkspaces.Where(x => x.DirectoryId == directory.DirectoryId).Select(x => x.WorkSpId).ToListAsync();
                        foreach (string wsId in directoryWS)
                        {
                            // A workspace with no flagged row on that date appears in neither
                            // list. If several rows share the date, FirstOrDefault without
                            // ordering returns any one of them.
                            Hours wsHour = await db.Hours.FirstOrDefaultAsync(x => x.WorkspaceID == wsId && x.DateFetched.Date == lastDate && x.DorlafenCostOptimiser == true);
                            if (wsHour != null)
                            {
                                //Is the query conclusive that the optimiser should change to auto stop?
                                if (wsHour.InitialMode == "ALWAYS_ON" || wsHour.NewMode == "ALWAYS_ON")
                                {
                                    // Integer division: 100 hours by the 20th of a 31-day month
                                    // gives 100 / 20 = 5 per day and a projection of 5 * 31 = 155.
                                    int monthUseToDate = wsHour.BillableHours / lastDate.Day;
                                    int daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);
                                    int projection = monthUseToDate * daysInMonth;

                                    if (projection <= wsHour.UsageThreshold)
                                    {
                                        // A Skipped workspace still gets an entry, but its wording
                                        // says a tag blocks the change instead of advising
                                        // AUTO_STOP.
                                        if (wsHour.ChangeReported == "Skipped")
                                        {
                                            var re = new Hours { WorkspaceID = wsHour.WorkspaceID, ChangeReported = "A TAG has been added to prevent optimization.  Projected use for month is " + projection.ToString() + " hours." };
                                            recomendations.Add(re);
                                        }
                                        else
                                        {
                                            var re = new Hours { WorkspaceID = wsHour.WorkspaceID, ChangeReported = "Change Mode to AUTO_STOP.  Projected use for month is " + projection.ToString() + " hours." };
                                            recomendations.Add(re);
                                        }
                                    }
                                }

                                // This test and the ALWAYS_ON test above cannot both hold for one
                                // row, so each workspace gets at most one recommendation.
                                if (wsHour.InitialMode == "AUTO_STOP" && wsHour.NewMode == "AUTO_STOP")
                                {
                                    int monthUseToDate = wsHour.BillableHours / lastDate.Day;
                                    int daysInMonth = DateTime.DaysInMonth(lastDate.Year, lastDate.Month);
                                    int projection = monthUseToDate * daysInMonth;

                                    if (projection >= wsHour.UsageThreshold)
                                    {
                                        Hours re = new Hours { WorkspaceID = wsHour.WorkspaceID, ChangeReported = "Change Mode to ALWAYS_ON. Projected use for month is " + projection.ToString() + " hours." };
                                        recomendations.Add(re);
                                    }
                                }

                                // Each found row is returned, whether or not it produced a
                                // recommendation.
                                hours.Add(wsHour);
                            }
                        }
                    }
                }

                return new AnalyserSummary { Hours = hours, Recommendations = recomendations };
            }
        }
    }
}
