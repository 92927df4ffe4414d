/*
 * Build error whose message prefixes the text with its title, as in Title: text, while keeping the
 * title separately readable.
 */
namespace BuildLib
{
    using System;

    public class CBuildException : Exception
    {
        private string title;

        public string Title
        {
            get { return title; }
        }
        
        public CBuildException(string iTitle, string message) : base(string.Format("{0}: {1}", iTitle, message))
        {
            title = iTitle;
        }
    }
}
