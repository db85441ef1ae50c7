/*
 * Plain holder for one call's data: numeric and string ids, URI, name, number, current and
 * previous state, and messages.
 */
using System;

public class DataWrapper
{
	public int CallId;
	public String CallIdStr;
	public String dorrivelCallId;
	public String Uri;
	public String Name;

	public String CallState;
	public String LastCallState;
	public String Number;
	public String StateMessage;
	public String StatusMessage;

	public DataWrapper()
	{
	}
}
