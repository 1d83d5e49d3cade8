namespace Xceed.FileSystem
{
	public static class PatternMatcher
	{
		/// <summary>
		/// True when the whole name matches expression: '*' stands for any run of characters,
		/// separators included, '?' for one character, and any other character for itself.
		/// </summary>
		public static bool StrictMatchPattern( string expression, string name )
		{
			int e = 0;
			int n = 0;
			// Where the last '*' was, and where in name its run ends for now.
			int star = -1;
			int starEnd = 0;

			while( n < name.Length )
			{
				if( ( e < expression.Length ) && ( ( expression[ e ] == '?' ) || ( expression[ e ] == name[ n ] ) ) )
				{
					e++;
					n++;
				}
				else if( ( e < expression.Length ) && ( expression[ e ] == '*' ) )
				{
					star = e++;
					starEnd = n;
				}
				else if( star >= 0 )
				{
					// The last '*' takes one more character.
					e = star + 1;
					n = ++starEnd;
				}
				else
				{
					return false;
				}
			}

			while( ( e < expression.Length ) && ( expression[ e ] == '*' ) )
				e++;

			return ( e == expression.Length );
		}
	}
}
