/*
 * Carries one tag name with its current values, plus NewValue for adding another.
 */
using Models;
using System.ComponentModel.DataAnnotations;


namespace WSM.ViewModels.Configuration
{
    public class GetTagValueViewModel
    {
        public TagName TagName { get; set; }
        public List<TagValue> TagValues { get; set; }
        public string NewValue { get; set; }

    }
}
