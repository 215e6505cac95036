/*
 * Renders the secure-browser dashboard as HTML from a DashboardViewModel, writing fixed markup and
 * model values in page order. The left column shows three count cards that link to other pages,
 * then the first ten activity logs, each with an icon picked by its event type. The right column
 * holds a date-range form that posts back to Index, a per-portal cost table, a list of user hours,
 * and a list of visited URLs. The cost loop adds each portal's costs to three running totals, so
 * the table footer that prints them must come after the loop. The helper properties at the end are
 * injected before ExecuteAsync runs.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
#line 1 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 12 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 13 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 14 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 15 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 16 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.Extensions.Localization;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 17 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Services;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 18 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Models;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 19 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Models.Dto;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 20 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 21 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 22 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using X.PagedList;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 23 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ModelBinding;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 1 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
using WSM.ViewModels.WorkspaceWeb;

#line default
#line hidden
    #nullable disable
    // These attributes tie the class to its view path and record hashes of the view and its
    // imports, so the framework can tell when the view source has changed.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", @"/Views/WorkspacesWeb/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"919f4875ba7959f44026b41c68b0225c90450d146ee260b5f88cc2f8839419e0", @"/Views/WorkspacesWeb/Index.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"6fcd095e39dbd5120f580474843e99c947938e417336bd469bad96974cc60552", @"/Views/_ViewImports.cshtml")]
    #nullable restore
    internal sealed class Views_WorkspacesWeb_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.WorkspaceWeb.DashboardViewModel>
    #nullable disable
    {
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom into the response output and awaits nothing, so the body
        /// runs synchronously. It reads Model and its collections (Logs, Portals,
        /// WorkspacesWebCostings, Sessions, URLVisisted) with no null checks, so the controller
        /// must supply all of them, even if some are empty.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
  
    // These ViewData and ViewBag entries are set before any markup is written, so a layout, which
    // renders after this body, can read them; the key CollpaseSecondaryBar is used exactly as
    // spelled.
    ViewData["Title"] = "WorkSpaces Secure Browser";
    ViewData["Navigation"] = "WorkspacesWeb-Dashboard";
    ViewBag.CollpaseSecondaryBar = "on";

#line default
#line hidden
#nullable disable
            // The page heading text comes from _localizer.GetKey, with the English title passed as
            // the lookup key.
            WriteLiteral("\r\n<h1 class=\"mb-10\">");
#nullable restore
#line 8 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
           // Write HTML-encodes whatever GetKey returns, so markup in a translated string is shown
           // as text, not rendered.
           Write(_localizer.GetKey("WorkSpaces Secure Browser"));

#line default
#line hidden
#nullable disable
            // The first card links to the portals page with a fixed path rather than Url.Action,
            // so it does not follow route changes.
            WriteLiteral("</h1>\r\n\r\n<div class=\"row\">\r\n    <div class=\"col-6\">\r\n        <div class=\"row mb-6\">\r\n            <div class=\"col-4\">\r\n                <a href=\"/WorkspacesWeb/Portals\">\r\n                    <div class=\"card\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"card-icon mt-5 mb-10 text-center\">\r\n                                <i class=\"fa-duotone fa-solid fa-server fa-4x text-primary\"></i>\r\n                            </div>\r\n                            <div class=\"d-flex flex-column text-center\">\r\n                                <span class=\"fw-bold h1 text-dark\">");
#nullable restore
#line 21 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                            // PortalCount is shown as given; this page does not
                                                            // count Model.Portals itself.
                                                            Write(Model.PortalCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                                <div class=""m-0"">
                                    <span class=""fw-bold h3 text-primary"">Portals</span>
                                </div>
                            </div>
                        </div>
                    </div>
                </a>                
            </div>
            <div class=""col-4"">
                <a href=""/WorkspacesWeb/Users"">
                    <div class=""card"">
                        <div class=""card-body"">
                            <div class=""card-icon mt-5 mb-10 text-center"">
                                <i class=""fa-duotone fa-solid fa-users fa-4x text-info""></i>
                            </div>
                            <div class=""d-flex flex-column text-center"">
                                <span class=""fw-bold h1 text-dark"">");
#nullable restore
#line 40 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                            // UserCount comes straight from the model, like the
                                                            // portal count above.
                                                            Write(Model.UserCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                                <div class=""m-0"">
                                    <span class=""fw-bold h3 text-info"">Users</span>
                                </div>
                            </div>
                        </div>
                    </div>
                </a>
            </div>
            <div class=""col-4"">
                <a");
            // Opens the href attribute of the Active Sessions card, which has a single value part;
            // EndWriteAttribute below closes it, and the two calls must stay paired or the anchor
            // tag is left malformed.
            BeginWriteAttribute("href", " href=\"", 2161, "\"", 2349, 1);
            // Builds a LogReport link on the current controller. DateFrom and DateTo are both
            // today's server-local date in yyyy-MM-dd form, EventType is StartSession and IsActive
            // is true. Values that are not part of the route become query-string parameters, so
            // the report opens filtered to sessions started today.
            WriteAttributeValue("", 2168, Url.Action("LogReport", new { IsActive = true, DateFrom = DateTime.Now.Date.ToString("yyyy-MM-dd"), DateTo = DateTime.Now.Date.ToString("yyyy-MM-dd"), EventType = "StartSession"}), 2168, 181, false);
            EndWriteAttribute();
            WriteLiteral(@">
                    <div class=""card"">
                        <div class=""card-body"">
                            <div class=""card-icon mt-5 mb-10 text-center"">
                                <i class=""fa-duotone fa-solid fa-user-clock fa-4x text-success""></i>
                            </div>
                            <div class=""d-flex flex-column text-center"">
                                <span class=""fw-bold h1 text-dark"">");
#nullable restore
#line 59 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                            // ActiveSessionCount is printed as supplied by the
                                                            // model.
                                                            Write(Model.ActiveSessionCount);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                                <div class=""m-0"">
                                    <span class=""fw-bold h3 text-success"">Active Sessions</span>
                                </div>
                            </div>
                        </div>
                    </div>
                </a>                
            </div>
        </div>
        <div class=""row"">
            <div class=""col-12"">
                <div class=""card card-custom card-flush gutter-b"">
                    <div class=""card-header [-4"">
                        <h3 class=""card-title"">Latest Logs</h3>
                        <div class=""card-toolbar"">
                            <a class=""btn btn-info""");
            // Opens the href of the View Report button, which is closed by EndWriteAttribute after
            // the value is written.
            BeginWriteAttribute("href", " href=\"", 3538, "\"", 3586, 1);
#nullable restore
#line 78 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
// The link names the WorkspacesWeb controller explicitly and passes no filters, so the report
// opens with its own default range.
WriteAttributeValue("", 3545, Url.Action("LogReport", "WorkspacesWeb"), 3545, 41, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">View Report</a>\r\n                        </div>\r\n                    </div>\r\n                    <div class=\"card-body p-0\">\r\n                        <table class=\"table table-row-bordered gx-7 mb-2\" id=\"LogTable\">\r\n                            <thead>\r\n                                <tr class=\"bg-light fw-bold\">\r\n                                    <th><span class=\"ml-9\">Date</span></th>\r\n                                    <th>User</th>\r\n                                    <th>Event Type</th>\r\n                                    <th>Url</th>\r\n                                </tr>\r\n                            </thead>\r\n                            <tbody>\r\n");
#nullable restore
#line 93 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                 // Only the first ten entries are shown, in the order Model.Logs
                                 // already has; Take does not sort, so whether these are the
                                 // latest depends on how the controller ordered the logs. With
                                 // fewer than ten logs all are shown. With none, the table body
                                 // stays empty and no placeholder row is written.
                                 foreach (var log in Model.Logs.Take(10))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\r\n\r\n                                        <td>\r\n");
#nullable restore
#line 97 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                             // EventType is compared as an exact, case-sensitive
                                             // string. StartSession is the same value the Active
                                             // Sessions link filters on. Any other value,
                                             // including null, falls through to the generic file
                                             // icon.
                                             if (log.EventType == "VisitPage")
                                            {

#line default
#line hidden
#nullable disable
            // A globe icon marks page visits, ahead of the timestamp in the same cell.
            WriteLiteral("                                                <span class=\"me-5\"><i class=\"fa fa-globe text-primary\" aria-hidden=\"true\"></i></span>\r\n");
#nullable restore
#line 99 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                            }
                                            else if (log.EventType == "StartSession")
                                            {

#line default
#line hidden
#nullable disable
            // A green play icon marks a session start.
            WriteLiteral("                                                <span class=\"me-5\"><i class=\"fa fa-play text-success\" aria-hidden=\"true\"></i></span>\r\n");
#nullable restore
#line 102 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                            }
                                            else if (log.EventType == "EndSession")
                                            {

#line default
#line hidden
#nullable disable
            // A red stop icon marks a session end.
            WriteLiteral("                                                <span class=\"me-5\"><i class=\"fa fa-stop text-danger\" aria-hidden=\"true\"></i></span>\r\n");
#nullable restore
#line 105 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                            }
                                            else
                                            {

#line default
#line hidden
#nullable disable
            // Every unmatched event type gets the same plain file icon.
            WriteLiteral("                                                <span class=\"me-5\"><i class=\"fa fa-file-text-o\" aria-hidden=\"true\"></i></span>\r\n");
#nullable restore
#line 108 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                            <span>");
#nullable restore
#line 110 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                             // The format puts day before month, uses a two-digit
                                             // year and a 24-hour clock. In a custom format
                                             // string, "/" and ":" are replaced by the current
                                             // culture's date and time separators, so the output
                                             // can differ between cultures.
                                             Write(log.Timestamp.ToString("dd/MM/yy HH:mm:ss"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                        </td>\r\n                                        <td>");
#nullable restore
#line 112 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // The user name is HTML-encoded by Write, like every model
                                       // value on this page.
                                       Write(log.UserName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 113 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // The raw EventType string is printed next to the icon,
                                       // including values that got the fallback icon.
                                       Write(log.EventType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 114 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // UrlDisplay is printed as text, not as a link.
                                       Write(log.UrlDisplay);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    </tr>\r\n");
#nullable restore
#line 116 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            // Closes the log table and the left column, then opens the right column that holds the
            // filter and the report tables.
            WriteLiteral(@"                            </tbody>
                        </table>
                    </div>
                </div>
            </div>
        </div>
    </div>
    <div class=""col-6"">
");
#nullable restore
#line 125 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
         // The form posts to Index on WorkSpacesWeb. The using block writes the closing form tag
         // when it is disposed at its closing brace, so both date inputs must stay inside the
         // block to be submitted.
         using (Html.BeginForm("Index", "WorkSpacesWeb", FormMethod.Post, new { @class = "d-flex flex-row", role = "form" })) {

#line default
#line hidden
#nullable disable
            // The labels and inputs sit in one auto-width row, with the Filter button at the end.
            WriteLiteral(@"            <div class=""row mb-6 g-3 align-items-center"">
                <div class=""col-auto"">
                    <label class=""form-label fw-bold"">Date From</label>
                </div>
                <div class=""col-auto me-5"">
                    ");
#nullable restore
#line 130 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
               // TextBoxFor names the input DateFrom, so the posted value binds back to the model
               // property. The yyyy-MM-dd format is required because an HTML date input only
               // accepts a value in that form; any other format leaves the field blank.
               Write(Html.TextBoxFor(model => model.DateFrom, "{0:yyyy-MM-dd}", new { @class = "form-control", type = "date" }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                </div>
                <div class=""col-auto"">
                    <label class=""form-label fw-bold"">Date To</label>
                </div>
                <div class=""col-auto"">
                    ");
#nullable restore
#line 135 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
               // Same binding and format rule as DateFrom, for the end of the range.
               Write(Html.TextBoxFor(model => model.DateTo, "{0:yyyy-MM-dd}", new { @class = "form-control", type = "date" }));

#line default
#line hidden
#nullable disable
            // The submit button posts both dates together; there is no separate reset action.
            WriteLiteral(@"
                </div>
                <div class=""col-auto"">
                    <button type=""submit"" class=""btn btn-primary mt-auto"">Filter</button>
                </div>
            </div>
");
#nullable restore
#line 140 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            // The cost table has six columns. The footer fills only the three cost columns and
            // leaves Sessions and Hours blank.
            WriteLiteral(@"

        <div class=""row"">
            <div class=""col-12"">
                <div class=""card card-custom card-flush gutter-b mb-5"">
                    <div class=""card-header p-4"">
                        <h3 class=""card-title"">Total in Reporting Period</h3>
                    </div>
                    <div class=""card-body p-0"">
                        <table class=""table table-row-bordered gx-7 mb-2"">
                            <thead>
                                <tr class=""bg-light fw-bold"">
                                    <th>Portal</th>
                                    <th>User Cost</th>
                                    <th>Hours Cost</th>
                                    <th>Total Cost</th>
                                    <th>Sessions</th>
                                    <th>Hours (Above Threshold)</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 164 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                 // Running totals are declared outside the portal loop so they
                                 // survive every pass; each starts at zero, so with no portals the
                                 // footer shows 0.00.
                                 decimal uCost = 0;
                                decimal hCost = 0;
                                decimal tCost = 0;

                                // Writes one row for every portal, including portals with no
                                // costings; such a portal shows 0.00 for every cost.
                                foreach (var portal in Model.Portals)
                                {
                                    // Where is lazy, so the Count and Sum below each scan
                                    // WorkspacesWebCostings again for this portal.
                                    var costings = Model.WorkspacesWebCostings.Where(x => x.PortalId == portal.Id);
                                    // User cost is the number of costing rows for the portal times
                                    // PriceUser. A user with rows in two months counts twice. For
                                    // example, 3 rows at 5.00 gives 15.00. portal.Price must not
                                    // be null.
                                    decimal userCost = costings.Count() * portal.Price.PriceUser;

                                    // Session entries are matched on Key equal to the portal's Id,
                                    // and only the first match is used.
                                    var session = Model.Sessions.FirstOrDefault(x => x.Key == portal.Id);

                                    // Adds HoursOverThreshold across the portal's costing rows, so
                                    // only hours above the threshold are billed, not TotalHours.
                                    var overHoursThreshold = costings.Sum(x => x.HoursOverThreshold);
                                    // Hours cost is over-threshold hours times PriceHour; for
                                    // example, 12 hours at 0.50 gives 6.00.
                                    decimal hoursCost = overHoursThreshold * portal.Price.PriceHour;
                                    // The row total is the two costs added; continuing the
                                    // examples, 15.00 + 6.00 gives 21.00.
                                    decimal total = userCost + hoursCost;

                                    // Each row adds to all three totals in the same pass, so the
                                    // footer's user and hours totals always add up to its grand
                                    // total.
                                    uCost += userCost;
                                    hCost += hoursCost;
                                    tCost += total;

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\r\n                                        <td>");
#nullable restore
#line 185 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // DisplayName identifies the portal in the first column.
                                       Write(portal.DisplayName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 186 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // F2 rounds to two decimal places and uses the current
                                       // culture's decimal separator.
                                       Write(userCost.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 187 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // Formatted the same way as the user cost so the columns
                                       // line up.
                                       Write(hoursCost.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 188 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       Write(total.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 189 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // Prints the matched entry's Value as the session count.
                                       Write(session.Value);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td>");
#nullable restore
#line 190 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // Over-threshold hours are printed without the F2 format,
                                       // so their decimal places follow the value's own type.
                                       Write(overHoursThreshold);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    </tr>\r\n");
#nullable restore
#line 192 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </tbody>\r\n                            <tfoot>\r\n                                <tr>\r\n                                    <td></td>\r\n                                    <td class=\"fw-bold\">");
#nullable restore
#line 196 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                  // The footer prints the accumulated totals, which
                                                  // are only complete here because the portal loop has
                                                  // finished.
                                                  Write(uCost.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"fw-bold\">");
#nullable restore
#line 197 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                  Write(hCost.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"fw-bold\">");
#nullable restore
#line 198 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                  // The grand total is tCost, the sum of every row's
                                                  // total.
                                                  Write(tCost.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</td>
                                    <td></td>
                                    <td></td>
                                </tr>
                            </tfoot>
                        </table>



                    </div>
                </div>
            </div>
        </div>
        <div class=""row"">
            <div class=""col-6"">
                <div class=""card card-custom gutter-b"">
                    <div class=""card-header p-4"">
                        <h3 class=""card-title"">User Hours in Report Period</h3>
                    </div>
                    <div class=""card-body p-0"">
                        <table class=""table table-row-bordered gx-7 mb-2 dt-table"">
                            <thead>
                                <tr class=""bg-light  fw-bold"">
                                    <th>Username</th>
                                    <th>Period</th>
                                    <th class=""text-end"">Hours</th>
                                </tr>
                            </thead>
");
#nullable restore
#line 227 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                             // With no costings, a single placeholder row spanning all three
                             // columns replaces the data; the loop below then runs zero times.
                             if (!Model.WorkspacesWebCostings.Any())
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <td colspan=\"3\">No costings found for reporting period</td>\r\n                                </tr>\r\n");
#nullable restore
#line 231 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                            }
                            // Writes one row per costing entry, not one per user, so a user with
                            // several months or portals appears on several rows.
                            foreach (var item in Model.WorkspacesWebCostings)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <td>");
#nullable restore
#line 234 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                   Write(item.UserName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 235 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                   // The period is written as Month, a literal slash, then Year.
                                   // This slash is fixed text, not a culture separator.
                                   Write(item.Month);

#line default
#line hidden
#nullable disable
            WriteLiteral("/");
#nullable restore
#line 235 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                             Write(item.Year);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"text-end\">");
#nullable restore
#line 236 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                    // TotalHours is the full usage, unlike the cost
                                                    // table, which bills only hours over the threshold.
                                                    Write(item.TotalHours);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                </tr>\r\n");
#nullable restore
#line 238 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            // Closes the user-hours card and opens the URL card beside it in the same row.
            WriteLiteral(@"                        </table>
                    </div>
                </div>
            </div>
            <div class=""col-6"">
                <div class=""card card-custom gutter-b"">
                    <div class=""card-header p-4"">
                        <h3 class=""card-title"">Top 10 Visited URLs</h3>
                    </div>
                    <div class=""card-body p-0"">

                        <table class=""table table-row-bordered gx-7 mb-2"">
                            <thead>
                                <tr class=""bg-light fw-bold"">
                                    <th>URL</th>
                                    <th class=""text-end"" align=""right"">Count</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 260 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                 // URLVisisted is used as spelled. With no entries, a placeholder
                                 // row is written and the loop below writes nothing.
                                 if (!Model.URLVisisted.Any())
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\r\n                                        <td colspan=\"3\">No URLs found for reporting period</td>\r\n                                    </tr>\r\n");
#nullable restore
#line 264 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                }
                                // Every entry is shown in its given order, so any top-ten limit
                                // and the sorting by count must already be applied in the model.
                                foreach (var data in Model.URLVisisted)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\r\n                                        <td>");
#nullable restore
#line 267 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                       // The URL is printed encoded as plain text, not as a
                                       // clickable link.
                                       Write(data.Url);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td align=\"right\">");
#nullable restore
#line 268 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                                     // Count is right-aligned to match its header.
                                                     Write(data.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    </tr>\r\n");
#nullable restore
#line 270 "D:\Dev\GitHub\WorkSpaces-Manager\WSM\Views\WorkspacesWeb\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            // Closes the URL table and every container opened earlier in the page.
            WriteLiteral("                            </tbody>\r\n                            \r\n                        </table>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
            /// <summary>
            /// Properties marked RazorInject are filled from dependency injection before
            /// ExecuteAsync runs, and they can be read-only here because of their private setters.
            /// </summary>
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; }
        #nullable disable
        #nullable restore
            /// <summary>
            /// _localizer is used only for the page heading.
            /// </summary>
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Services.LanguageService _localizer { get; private set; }
        #nullable disable
        #nullable restore
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        #nullable disable
        #nullable restore
            /// <summary>
            /// Url builds both LogReport links above.
            /// </summary>
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        #nullable disable
        #nullable restore
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        #nullable disable
        #nullable restore
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        #nullable disable
        #nullable restore
            /// <summary>
            /// Html is typed to DashboardViewModel, so the TextBoxFor lambdas resolve against its
            /// DateFrom and DateTo properties; it also writes the form through BeginForm.
            /// </summary>
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
            public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.WorkspaceWeb.DashboardViewModel> Html { get; private set; }
        #nullable disable
    }
}
#pragma warning restore 1591
