using Xunit;

public class sql_tests
{
	// Export file names are built from titles through this rule.
	[Fact]
	public void remove_illegals_from_string_turns_colons_into_dashes_and_drops_forbidden_characters()
	{
		sql gamedb = new sql("games.sqlite");

		Assert.Equal("Zorro- Part One or Two", gamedb.remove_illegals_from_string("Zorro: Part One/ or Two"));
	}
}
