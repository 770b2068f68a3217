/// <summary>
/// Argument-parsing outcomes: success, or an unbalanced parenthesis or quote.
/// </summary>
public enum ArgumentsResult
{
	OK,
	UnmatchedOpenParens,
	ExtraCloseParens,
	UnmatchedQuote
}
