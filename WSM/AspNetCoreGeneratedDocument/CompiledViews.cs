// The two views that stand only as compiled classes, registered so MVC finds them by path.
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Users_ViewUser), "mvc.1.0.view", "/Views/Users/ViewUser.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_WorkspacesWeb_Index), "mvc.1.0.view", "/Views/WorkspacesWeb/Index.cshtml")]
