/*
 * Wraps a string localizer built for the SharedResource resources in the assembly holding
 * Models.Resources.SharedResource, and reports the current thread culture's name.
 */
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Reflection;

namespace Services
{
  public class LanguageService
  {
    private readonly IStringLocalizer _localizer;
    public LanguageService(IStringLocalizerFactory factory)
    {
      var type = typeof(Models.Resources.SharedResource);

      var assemblyName = new AssemblyName(type.GetTypeInfo().Assembly.FullName);
      _localizer = factory.Create("SharedResource", assemblyName.Name);
    }

    public LocalizedString GetKey(string key)
    {
      // An absent key yields a LocalizedString with ResourceNotFound set instead of an exception.
      return _localizer[key];
    }

    public string GetCurrentLocalization()
    {
      return CultureInfo.CurrentCulture.Name;
    }
  }
}
