/*
 * Computes and stores one CostSummary row per month from the Hours rows fetched on that month's
 * last day, together with counts taken from DirectoryWorkspaces. It works on the caller's context
 * and saves at once, so a month is computed only once and later calls reuse the stored row.
 * Savings add the cost gap for workspaces whose mode stayed the same but would be cheaper in the
 * other mode. For the month just ended only, they also add the full cost of unused, disabled and
 * orphaned workspaces.
 */
using Microsoft.EntityFrameworkCore;
using Utilities;
using Models;
using Models.Context;

namespace Services
{
    public partial class CostOptimiserService
    {
        private async Task CostSummaryForMonth(WsmContext db, int year, int month)
        {

            //Values to calculate for all workspaces - AutoChanged, WorkSpaces, TotalHours, ACtualCost, Hourly, Monthly
            //Values to calulte for Not Optimised -ChangePending, Orphaned, OtpimisedCost, NotOptimised, Disabled, Savings, AutoStopHours
            //Value to calculate for no usage - Unused

            CostSummary existing = await db.CostSummaries.Where(x => x.Month == month && x.Year == year).FirstOrDefaultAsync();
            // An existing row for the month is never recalculated, even if the Hours data changes
            // later.
            if (existing == null)
            {
                int days = DateTime.DaysInMonth(year, month);
                DateTime inputDate = new DateTime(year, month, days);


                // Only rows fetched on the month's final calendar day count. If there are none,
                // nothing is saved, and the month is tried again on the next call.
                List<Hours> monthHours = await db.Hours.Where(x => x.DateFetched.Date == inputDate).ToListAsync();
                if (monthHours.Any())
                {

                    CostSummary costSummary = new CostSummary
                    {
                        Year = year,
                        Month = month,
                        AutoChanged = monthHours.Where(x => x.InitialMode != x.NewMode).Count(),
                        ActualCost = monthHours.Sum(x => x.TotalCost),
                        TotalHours = monthHours.Sum(x => x.BillableHours),
                        WorkSpaces = monthHours.Count(),
                        Hourly = monthHours.Where(x => x.NewMode == "AUTO_STOP").Count(),
                        Monthly = monthHours.Where(x => x.NewMode == "ALWAYS_ON").Count(),
                        AutoStopHours = monthHours.Where(x => x.NewMode == "AUTO_STOP").Sum(x => x.BillableHours),
                        Orphaned = await db.DirectoryWorkspaces.Where(x => x.Orphaned == true).CountAsync(),
                        Disabled = await db.DirectoryWorkspaces.Where(x => x.ADEnabled == false).CountAsync(),
                        ChangePending = await db.DirectoryWorkspaces.Where(x => x.AutoChangePending == true).CountAsync(),
                    };
                    // Orphaned, Disabled and ChangePending reflect the workspaces table as it is
                    // now, not as it was in that month. NotOptimised starts from the
                    // pending-change count and grows by one for each workspace with a saving
                    // below.
                    costSummary.NotOptimised = costSummary.ChangePending;

                    costSummary.Savings = 0;
                    foreach (var item in monthHours)
                    {
                        //This workspace was initially on auto stop and has remained on autostop.
                        if (item.InitialMode == "AUTO_STOP" && item.NewMode == "AUTO_STOP")
                        {
                            // Adds the excess of TotalCost over MonthlyCost for a workspace that
                            // stayed on AUTO_STOP.
                            if (item.TotalCost > item.MonthlyCost)
                            {
                                costSummary.Savings = costSummary.Savings + (item.TotalCost - item.MonthlyCost);
                                costSummary.NotOptimised++;
                            }
                        }

                        //This workspace was initailly on always on and has remained on always on.
                        if (item.InitialMode == "ALWAYS_ON" && item.NewMode == "ALWAYS_ON")
                        {
                            // The ALWAYS_ON case rebuilds an hourly cost as InitialCost plus
                            // billable hours times HourlyCost. With InitialCost 10, 40 hours at
                            // 0.5 and MonthlyCost 35, the total is 30, so 5 is added to Savings.
                            Decimal? billableCost = (Decimal)item.BillableHours * item.HourlyCost;
                            Decimal? totalCost = item.InitialCost + billableCost;
                            if (totalCost < item.MonthlyCost)
                            {
                                costSummary.Savings = costSummary.Savings + (item.MonthlyCost - totalCost);
                                costSummary.NotOptimised++;
                            }

                        }

                    }

                    // A workspace counts as unused when its last connection, or its creation date
                    // if it never connected, is on or before 28 days before the month's last day.
                    DateTime checkdate = inputDate.AddDays(-28);
                    DateTime fetcheddate = new DateTime(year, month, days);

                    //We only calculate savings when we are looking at last month.
                    DateTime todayMinus = DateTime.Today.AddMonths(-1);
                    int lastDay = DateTime.DaysInMonth(todayMinus.Year, todayMinus.Month);
                    // The two last-day dates are equal only when the month being summarised is the
                    // calendar month before today's.
                    if (new DateTime(todayMinus.Year, todayMinus.Month, lastDay) == fetcheddate)
                    {
                        List<string> unused = await db.DirectoryWorkspaces.Where(x => x.LastConnect <= checkdate || (x.LastConnect == null && x.CreateDate <= checkdate)).Select(x => x.WorkSpId).ToListAsync();
                        foreach (var item in unused)
                        {
                            Hours wshours = monthHours.Where(x => x.WorkspaceID == item).FirstOrDefault();
                            if (wshours != null)
                            {
                                // A workspace that is unused, disabled and orphaned adds its cost
                                // only once across the three lists.
                                costSummary.Savings = costSummary.Savings + wshours.TotalCost;
                            }
                        }
                        // Unused counts every matching workspace, including those with no Hours
                        // row this month.
                        costSummary.Unused = unused.Count();

                        List<string> disabled = await db.DirectoryWorkspaces.Where(x => x.ADEnabled == false).Select(x => x.WorkSpId).ToListAsync();
                        foreach (var item in disabled)
                        {
                            Hours wshours = monthHours.Where(x => x.WorkspaceID == item).FirstOrDefault();
                            if (wshours != null && !unused.Contains(item))
                            {
                                costSummary.Savings = costSummary.Savings + wshours.TotalCost;
                            }
                        }

                        List<string> orphaned = await db.DirectoryWorkspaces.Where(x => x.Orphaned == true).Select(x => x.WorkSpId).ToListAsync();
                        foreach (var item in orphaned)
                        {
                            Hours wshours = monthHours.Where(x => x.WorkspaceID == item).FirstOrDefault();
                            if (wshours != null && !unused.Contains(item) && !disabled.Contains(item))
                            {
                                costSummary.Savings = costSummary.Savings + wshours.TotalCost;
                            }
                        }

                    }
                    // OptimisedCost is the month's actual cost with all the counted savings taken
                    // off.
                    costSummary.OptimisedCost = costSummary.ActualCost - costSummary.Savings;
                    await db.CostSummaries.AddAsync(costSummary);
                    await db.SaveChangesAsync();
                }
            }
        }
    }
}
