#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Linq.Expressions;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 2 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"
using WSM.Middleware;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"
using X.PagedList;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"9138cecf50eee767fedb943e0d99eb880b0d0f688deb757f578624f7737f4807", @"/Views/Users/ViewUser.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"6fcd095e39dbd5120f580474843e99c947938e417336bd469bad96974cc60552", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Users/ViewUser.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Users_ViewUser : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Users.ViewUserViewModel>
    #nullable disable
    {
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Services.LanguageService _localizer { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Users.ViewUserViewModel> Html { get; private set; }
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<div class=\"modal-dialog modal-lg\">\r\n    <div class=\"modal-content\">\r\n        <div class=\"modal-header\">\r\n            <h3 class=\"modal-title text-info\">");
#nullable restore
#line 5 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                          Write(Model.DisplayName);

#line default
#line hidden
#nullable disable
            WriteLiteral(" (");
#nullable restore
#line 5 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                                             Write(Model.SamAccount);

#line default
#line hidden
#nullable disable
            WriteLiteral(@")</h3>

        </div>
        <div class=""modal-body"">
            <div class=""card shadow-sm"">
                <div class=""card-header"">
                    <h3 class=""card-title"">WorkSpaces</h3>
                    <div class=""card-toolbar gap-2"">
                        <button class=""btn btn-sm btn-icon btn-primary""");
            BeginWriteAttribute("onclick", " onclick=\"", 615, "\"", 671, 5);
            WriteAttributeValue("", 625, "ViewUser(\'", 625, 10, true);
#nullable restore
#line 13 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 635, Model.Domain, 635, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 650, "\\\\", 650, 2, true);
#nullable restore
#line 13 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 652, Model.Username, 652, 17, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 669, "\')", 669, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i class=\"fa-solid fa-arrows-rotate fs-2\"></i>\r\n                        </button>\r\n                        <button class=\"btn btn-sm btn-primary\"");
            BeginWriteAttribute("onclick", " onclick=\"", 848, "\"", 911, 5);
            WriteAttributeValue("", 858, "CreateWorkSpace(\'", 858, 17, true);
#nullable restore
#line 16 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 875, Model.Domain, 875, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 890, "\\\\", 890, 2, true);
#nullable restore
#line 16 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 892, Model.Username, 892, 17, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 909, "\')", 909, 2, true);
            EndWriteAttribute();
            WriteLiteral(@">
                            Create WorkSpace
                        </button>
                    </div>
                </div>
                <div class=""card-body"">
                    <table class=""table align-middle"">
                        <thead>
                            <tr class=""fw-bold text-gray-800"">
                                <th>WorkSpace</th>
                                <th>Computer Name</th>
                                <th>State</th>
                                <th>Connected</th>
                                <th></th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line 39 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                             foreach (Models.DirectoryWorkspace workspace in Model.MyWorkSpaces)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <td>");
#nullable restore
#line 41 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                   Write(workspace.WorkSpId);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 42 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                   Write(workspace.ComputerName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 43 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                   Write(workspace.State);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 44 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                   Write(workspace.ConnectionState);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td align=\"right\">\r\n");
#nullable restore
#line 46 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                           var auth_CopyWorkSpace = await AuthorizationService.AuthorizeAsync(User, "Permissions.Users.CopyWorkSpace");
                                            if (auth_CopyWorkSpace.Succeeded)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <button class=\"btn btn-sm btn-icon btn-dark\" type=\"button\" title=\"Copy WorkSpace\"");
            BeginWriteAttribute("onclick", " onclick=\"", 2734, "\"", 2862, 14);
            WriteAttributeValue("", 2744, "CopyWorkSpace(\'", 2744, 15, true);
#nullable restore
#line 48 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2759, Model.Domain, 2759, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2772, "\\\\", 2772, 2, true);
#nullable restore
#line 48 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2774, Model.Username, 2774, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2789, "\',", 2789, 2, true);
            WriteAttributeValue(" ", 2791, "\'", 2792, 2, true);
#nullable restore
#line 48 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2793, workspace.BundleId, 2793, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2812, "\',", 2812, 2, true);
            WriteAttributeValue(" ", 2814, "\'", 2815, 2, true);
#nullable restore
#line 48 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2816, workspace.DirectoryId, 2816, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2838, "\',", 2838, 2, true);
            WriteAttributeValue(" ", 2840, "\'", 2841, 2, true);
#nullable restore
#line 48 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2842, workspace.Account, 2842, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2860, "\')", 2860, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                <i class=\"fa-duotone fa-solid fa-copy text-white\"></i>\r\n                                            </button>\r\n");
#nullable restore
#line 51 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 52 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                             if (Convert.ToString(workspace.State) == "AVAILABLE")
                                            {
                                                var auth_Reboot = await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restart");
                                                if (auth_Reboot.Succeeded)
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-primary\" type=\"button\" title=\"Reboot\"");
            BeginWriteAttribute("onclick", " onclick=\"", 3521, "\"", 3661, 15);
            WriteAttributeValue("", 3531, "WorkSpaceAction(\'", 3531, 17, true);
#nullable restore
#line 56 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3548, workspace.WorkSpId, 3548, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3567, "\',", 3567, 2, true);
            WriteAttributeValue(" ", 3569, "\'", 3570, 2, true);
#nullable restore
#line 56 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3571, Model.Domain, 3571, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3584, "\\\\", 3584, 2, true);
#nullable restore
#line 56 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3586, Model.Username, 3586, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3601, "\',", 3601, 2, true);
            WriteAttributeValue(" ", 3603, "\'REBOOT\',", 3604, 10, true);
            WriteAttributeValue(" ", 3613, "\'", 3614, 2, true);
#nullable restore
#line 56 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3615, workspace.DirectoryId, 3615, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3637, "\',", 3637, 2, true);
            WriteAttributeValue(" ", 3639, "\'", 3640, 2, true);
#nullable restore
#line 56 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3641, workspace.Account, 3641, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3659, "\')", 3659, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-power-off text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 59 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                }
                                                var auth_Rebuild = await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Rebuild");
                                                if (auth_Rebuild.Succeeded)
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Rebuild\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4189, "\"", 4329, 15);
            WriteAttributeValue("", 4199, "WorkSpaceAction(\'", 4199, 17, true);
#nullable restore
#line 62 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4216, workspace.WorkSpId, 4216, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4235, "\',", 4235, 2, true);
            WriteAttributeValue(" ", 4237, "\'", 4238, 2, true);
#nullable restore
#line 62 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4239, Model.Domain, 4239, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4252, "\\\\", 4252, 2, true);
#nullable restore
#line 62 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4254, Model.Username, 4254, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4269, "\',", 4269, 2, true);
            WriteAttributeValue(" ", 4271, "\'REBUILD\',", 4272, 11, true);
            WriteAttributeValue(" ", 4281, "\'", 4282, 2, true);
#nullable restore
#line 62 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4283, workspace.DirectoryId, 4283, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4305, "\',", 4305, 2, true);
            WriteAttributeValue(" ", 4307, "\'", 4308, 2, true);
#nullable restore
#line 62 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4309, workspace.Account, 4309, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4327, "\')", 4327, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-trowel-bricks text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 65 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                }
                                                var auth_Restore = await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restore");
                                                if (auth_Restore.Succeeded)
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Restore\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4861, "\"", 5002, 15);
            WriteAttributeValue("", 4871, "WorkSpaceAction(\'", 4871, 17, true);
#nullable restore
#line 68 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4888, workspace.WorkSpId, 4888, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4907, "\',", 4907, 2, true);
            WriteAttributeValue(" ", 4909, "\'", 4910, 2, true);
#nullable restore
#line 68 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4911, Model.Domain, 4911, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4924, "\\\\", 4924, 2, true);
#nullable restore
#line 68 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4926, Model.Username, 4926, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4941, "\',", 4941, 2, true);
            WriteAttributeValue(" ", 4943, "\'RESTORE\',", 4944, 11, true);
            WriteAttributeValue(" ", 4954, "\'", 4955, 2, true);
#nullable restore
#line 68 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4956, workspace.DirectoryId, 4956, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4978, "\',", 4978, 2, true);
            WriteAttributeValue(" ", 4980, "\'", 4981, 2, true);
#nullable restore
#line 68 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4982, workspace.Account, 4982, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5000, "\')", 5000, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-screwdriver-wrench text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 71 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                }
                                                var auth_StopStart = await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart");
                                                if (auth_StopStart.Succeeded && Convert.ToString(workspace.RunningMode) == "AUTO_STOP")
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Stop\"");
            BeginWriteAttribute("onclick", " onclick=\"", 5703, "\"", 5841, 15);
            WriteAttributeValue("", 5713, "WorkSpaceAction(\'", 5713, 17, true);
#nullable restore
#line 74 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5730, workspace.WorkSpId, 5730, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5749, "\',", 5749, 2, true);
            WriteAttributeValue(" ", 5751, "\'", 5752, 2, true);
#nullable restore
#line 74 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5753, Model.Domain, 5753, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5766, "\\\\", 5766, 2, true);
#nullable restore
#line 74 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5768, Model.Username, 5768, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5783, "\',", 5783, 2, true);
            WriteAttributeValue(" ", 5785, "\'STOP\',", 5786, 8, true);
            WriteAttributeValue(" ", 5793, "\'", 5794, 2, true);
#nullable restore
#line 74 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5795, workspace.DirectoryId, 5795, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5817, "\',", 5817, 2, true);
            WriteAttributeValue(" ", 5819, "\'", 5820, 2, true);
#nullable restore
#line 74 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5821, workspace.Account, 5821, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5839, "\')", 5839, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                        <i class=\"fa-duotone fa-screwdriver-wrench text-white\"></i>\r\n                                                    </button>\r\n");
#nullable restore
#line 77 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                }
                                            }
                                            else if (Convert.ToString(workspace.State) == "STOPPED")
                                            {
                                                var auth_Start = await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart");
                                                if (auth_Start.Succeeded)
                                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-success\" type=\"button\" title=\"Start\"");
            BeginWriteAttribute("onclick", " onclick=\"", 6621, "\"", 6760, 15);
            WriteAttributeValue("", 6631, "WorkSpaceAction(\'", 6631, 17, true);
#nullable restore
#line 81 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6648, workspace.WorkSpId, 6648, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6667, "\',", 6667, 2, true);
            WriteAttributeValue(" ", 6669, "\'", 6670, 2, true);
#nullable restore
#line 81 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6671, Model.Domain, 6671, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6684, "\\\\", 6684, 2, true);
#nullable restore
#line 81 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6686, Model.Username, 6686, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6701, "\',", 6701, 2, true);
            WriteAttributeValue(" ", 6703, "\'START\',", 6704, 9, true);
            WriteAttributeValue(" ", 6712, "\'", 6713, 2, true);
#nullable restore
#line 81 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6714, workspace.DirectoryId, 6714, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6736, "\',", 6736, 2, true);
            WriteAttributeValue(" ", 6738, "\'", 6739, 2, true);
#nullable restore
#line 81 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6740, workspace.Account, 6740, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6758, "\')", 6758, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-solid fa-play text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 84 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                                                }
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    </td>\r\n                                </tr>\r\n");
#nullable restore
#line 87 "/Users/builder/Websites/GitHub/WorkSpaces/WSM/Views/Users/ViewUser.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                        </tbody>
                    </table>
                </div>
            </div>
        </div>
        <div class=""modal-footer"">
            <button type=""button"" class=""btn btn-light"" data-bs-dismiss=""modal"">Close</button>
        </div>
    </div>
</div>");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
