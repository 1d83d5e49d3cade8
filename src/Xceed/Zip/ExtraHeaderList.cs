using System.Collections;
using System.Collections.Generic;

namespace Xceed.Zip
{
    /// <summary>
    /// The extra headers of an item, one for each header id.
    /// </summary>
    internal class ExtraHeaderList : IEnumerable<ExtraHeader>
    {
        public void Add( ExtraHeader extraHeader )
        {
            // A header with the same id replaces the one already in the list.
            for( int i = 0; i < m_extraHeaders.Count; i++ )
            {
                if( m_extraHeaders[ i ].HeaderId == extraHeader.HeaderId )
                {
                    m_extraHeaders[ i ] = extraHeader;
                    return;
                }
            }

            m_extraHeaders.Add( extraHeader );
        }

        public ExtraHeader Find( short headerId )
        {
            foreach( ExtraHeader extraHeader in m_extraHeaders )
            {
                if( extraHeader.HeaderId == headerId )
                    return extraHeader;
            }

            return null;
        }

        public void Clear()
        {
            m_extraHeaders.Clear();
        }

        public IEnumerator<ExtraHeader> GetEnumerator()
        {
            return m_extraHeaders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_extraHeaders.GetEnumerator();
        }

        private List<ExtraHeader> m_extraHeaders = new List<ExtraHeader>();
    }
}
