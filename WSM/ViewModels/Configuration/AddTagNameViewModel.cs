/*
 * Binds the form that adds a tag name; [Required] rejects a blank Name.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Configuration
{
    public class AddTagNameViewModel
    {
        [Required]
        public string Name { get; set; }

        public bool FixedValues { get; set; }
    }
}
