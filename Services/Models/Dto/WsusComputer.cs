/*
 * Empty class with no properties or behavior.
 */
namespace Models.Dto;

public class WsusComputer { }
