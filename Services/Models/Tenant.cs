/*
 * Holds a tenant's integer Id and its name.
 */
namespace Models;

public class Tenant
{
    public int Id { get; set; }
    public string Name { get; set; }
}
