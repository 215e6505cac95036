/*
 * Outer event wrapper holding a single detail object.
 */
namespace Models.Dto.WorkSpaceLogEvent;

public class logevent
{
    public Detail detail { get; set; }
}
