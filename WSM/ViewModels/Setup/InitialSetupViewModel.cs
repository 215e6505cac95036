/*
 * Carries an AWS secret key name and an old-config flag for the initial setup view.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Setup;

public class InitialSetupViewModel
{
    public string AwsSecretKeyName { get; set; }
    public bool OldVersionConfigExists { get; set; }
}
