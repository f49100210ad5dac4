namespace PeltaRio.FileModule
{
    /// <summary>
    /// Known Folder names, children of User directory
    /// </summary>
    public enum KnownFolder
	{
		/// <summary>
		/// Values follow declaration order; inserting or reordering members renumbers later ones.
		/// </summary>
		Contacts,
		Desktop,
		Documents,
		Downloads,
		Favorites,
		Links,
		Music,
		Pictures,
		SavedGames,
		SavedSearches,
		Videos,
	}
}
