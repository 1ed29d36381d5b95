/*
 * Stand-in for SmIaWordDocument.dll, which builds the document proxy for a Word document. It
 * drives no Word: the proxy only keeps the four values the add-in hands to CreateFactory.
 */
using System;

namespace SpeechMagic.InterActive.Editor.Internal.Word
{
    public class WordDocument
    {
        object m_doc;
        object m_metadata;
        string m_manifestPath;
        bool m_bIsolated;

        public static WordDocument CreateFactory(object doc, object metadata, string manifestPath, bool isolated)
        {
            WordDocument proxy = new WordDocument();
            proxy.m_doc = doc;
            proxy.m_metadata = metadata;
            proxy.m_manifestPath = manifestPath;
            proxy.m_bIsolated = isolated;
            return proxy;
        }

        public override string ToString()
        {
            return String.Format("WordDocument(doc: {0}, metadata: {1}, folder: {2}, isolated: {3})", m_doc, m_metadata, m_manifestPath, m_bIsolated);
        }
    }
}
