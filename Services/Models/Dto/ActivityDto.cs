/*
 * Display row for one activity, with its time already formatted as a string.
 */
namespace Models.Dto;

public class ActivityDto
{
    public int Id { get; set; }
    public string ActivityDescription { get; set; }
    public string ActivityTime { get; set; }
    public string ComputeTypeName { get; set; }
    public string Username { get; set; }
}
