/*
 * Names the possible sources of a WsmLog entry; API and Api are separate members.
 */
namespace Models;

public enum LogSource { Default, API, Api, AmazonServices, Bradetro, Internal, Portal, Server, Services, System, WVDAPPS, WorkSpaces, WsmService }
