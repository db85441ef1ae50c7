/*
 * Serializable description of an audio device: names, type, channel counts and two separate ids
 * (m_idNAudio, m_idPjsip). DeviceType separates output, input and ringing use.
 */
using System;

[Serializable]
public class DeviceInfo
{
	public DeviceInfo()
	{
	}

	public String m_name;
	public String m_driver;
	public String m_constructorId;

	public DeviceType m_deviceType;
	public int m_idNAudio;
	public int m_outputCount;
	public int m_inputCount;

	public int m_nbCanal;
	public bool m_isConnected;
	public int m_idPjsip;
	public bool m_isDefault;
}

[Serializable]
public enum DeviceType
{
	OUTPUT = 0,
	INPUT = 1,
	RINGING = 2,
}
