/*
 * Lists the severity levels stored on each WsmLog entry, declared from Info through Fatal.
 */
namespace Models;

public enum LoggingSeverity { Info, Information, Low, Medium, High, Warning, Error, Critical, Fatal }
