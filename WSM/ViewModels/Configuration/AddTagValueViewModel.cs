/*
 * Binds one new value for the tag name whose id is TagNameId.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Configuration
{
    public class AddTagValueViewModel
    {
        public int TagNameId { get; set; }

        public string TagValue { get; set; }
    }
}
