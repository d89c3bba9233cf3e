/*
 * A query-design error from PostgreSQL that can carry a line and column.
 */
namespace WebRaporMotoru.Web;

internal sealed class PostgreSqlQueryException(
	string message, int? line = null, int? column = null) : QueryDesignException(message)
{
	public int? Line { get; } = line;
	public int? Column { get; } = column;
}
