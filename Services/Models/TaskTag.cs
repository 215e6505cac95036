/*
 * Holds a tag name and value attached to the task whose Id is TaskId.
 */
namespace Models;

public class TaskTag
{
    public int Id { get; set; }
    public string TagName { get; set; }
    public string TagValue { get; set; }
    public int TaskId { get; set; }
}
