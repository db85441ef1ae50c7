/*
 * Serializable snapshot of one call's measurements: ping timings, CPU usage and free RAM as text,
 * a date in string and DateTime form, and send and receive counters for packets, bytes, loss,
 * duplicates, reordering and jitter.
 */
using System;

[Serializable]
public class Jitter
{
	public uint FMean;
	public uint Last;
	public uint M2;
	public uint Max;
	public uint Mean;
	public uint Min;
	public uint N;
}

[Serializable]
public class Tx
{
	public uint Packet;
	public uint Bytes;
	public uint PacketLoss;
	public uint PacketDup;
	public uint PacketReorder;
	public Jitter Jitter;
}

[Serializable]
public class Rx
{
	public uint Packet;
	public uint Bytes;
	public uint PacketLoss;
	public uint PacketDup;
	public uint PacketReorder;
	public Jitter Jitter;
}

[Serializable]
public class CallStats
{
	public int pingTiming;
	public int pingAvrg;
	public int pingMax;
	public int pingMaxCount;

	public String cpuUsage;
	public String ramFree;
	public String dateStr;
	public DateTime dateTime;

	public Tx tx;
	public Rx rx;

	/// <summary>
	/// Creates tx and rx so their counters can be set at once; their Jitter fields stay null until
	/// assigned.
	/// </summary>
	public CallStats()
	{
		tx = new Tx();
		rx = new Rx();
	}
}
