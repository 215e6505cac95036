/*
 * Stores an application name against a session id; the property names use snake case as they
 * stand.
 */
namespace Models;

public class AppStreamApp
{
    public int Id { get; set; }
    public string application_name { get; set; }
    public string user_session_id { get; set; }
}
