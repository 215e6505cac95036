/*
 * Plain settable fields for one user record keyed by the int Id: first name, surname, firm,
 * function, country, charge code and two contacts.
 */
namespace WSM.ViewModels.WorkspaceWeb;

public class EditUserViewModel
{
    public string BillingContact { get; set; }
    public string ChargeCode { get; set; }
    public string Country { get; set; }
    public string Firm { get; set; }
    public string Firstname { get; set; }
    public string Function { get; set; }
    public int Id { get; set; }
    public string SecondaryContact { get; set; }
    public string Surname { get; set; }
}
