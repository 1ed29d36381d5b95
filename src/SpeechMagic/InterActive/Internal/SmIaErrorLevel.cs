namespace SpeechMagic.InterActive.Internal
{
	/// <summary>
	/// The levels a trace line is written at; None switches tracing off.
	/// </summary>
	public enum SmIaErrorLevel
	{
		None,
		Information,
		Warning,
		Error,
		Fatal,
		Lethal
	}
}
