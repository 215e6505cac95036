/*
 * A plain Id and Name pair; ProcessSelectedViewModel keeps a list of these.
 */
namespace WSM.ViewModels.Workspaces;

public class Actions
{
    public int Id { get; set; }
    public string Name { get; set; }
}
