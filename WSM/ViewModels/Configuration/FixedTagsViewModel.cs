/*
 * Carries the fixed tag names and values, a new tag to add, the selected tag id, and two
 * bulk-delete name fields.
 */
using Amazon.WorkSpaces;
using Models;
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Configuration
{
    public class FixedTagsViewModel
    {
        public TagName NewTag { get; set; }
        public int? CurrentTag { get; set; }
        public String BulkDeleteTagName { get;set; }
        public String BulkConfirmTagName { get; set; }

        public List<TagName> TagNames { get; set; }

        public List<TagValue> TagValues { get; set; }
    }
}
