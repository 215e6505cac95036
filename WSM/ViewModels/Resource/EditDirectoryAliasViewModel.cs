/*
 * Holds one directory to edit and an optional error text. Either may be null.
 */
using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Resource;

public class EditDirectoryAliasViewModel
{
    public Directory? Directory { get; set; }
    public string? Error { get; set; }
}
