/*
 * Declares an empty class with no members or behaviour.
 */
namespace Models.Resources;

public class SharedResource { }
