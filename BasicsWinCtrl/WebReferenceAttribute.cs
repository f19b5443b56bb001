using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Associates a class with its web description and its demonstration movie.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class WebReferenceAttribute : Attribute
    {
        public WebReferenceAttribute(Uri Description, Uri Movie)
        {
            this.Description = Description;
            this.Movie = Movie;
        }

        public Uri Description { get; }
        public Uri Movie { get; }
    }
}
