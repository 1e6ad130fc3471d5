using System.Text.RegularExpressions;

namespace Common
{
/// <summary>
/// Represents a wildcard running on the
/// <see cref="System.Text.RegularExpressions.Regex"/> engine.
/// </summary>
public class Wildcard : Regex
{
	/// <summary>
	/// Initializes a wildcard with the given search pattern.
	/// </summary>
	/// <param name="pattern">The wildcard pattern to match.</param>
	public Wildcard( string pattern )
		: base( WildcardToRegex( pattern ) )
	{
	}

	/// <summary>
	/// Initializes a wildcard with the given search pattern and options.
	/// </summary>
	/// <param name="pattern">The wildcard pattern to match.</param>
	/// <param name="options">A combination of one or more
	/// <see cref="System.Text.RegularExpressions.RegexOptions"/>.</param>
	public Wildcard( string pattern, RegexOptions options )
		: base( WildcardToRegex( pattern ), options )
	{
	}

	/// <summary>
	/// Converts a wildcard to a regex.
	/// </summary>
	/// <param name="pattern">The wildcard pattern to convert.</param>
	/// <returns>A regex equivalent of the given wildcard.</returns>
	public static string WildcardToRegex( string pattern )
	{
        // A null pattern yields an empty regex rather than letting Regex.Escape throw.
        if (pattern == null)
            return "";

		// Escaping first keeps other regex metacharacters literal; only the escaped * and ? are
		// turned back into wildcards, and the anchors force a whole-string match, e.g. "a*.txt"
		// becomes "^a.*\.txt$".
		return "^" + Regex.Escape( pattern ).
			Replace( "\\*", ".*" ).
			Replace( "\\?", "." ) + "$";
	}
}
}
