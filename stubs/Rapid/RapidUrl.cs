// Stand-in for the RAPID language service's url: "/RAPID/task/module/name", split into parts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid
{
    public class RapidUrl
    {
        private readonly string _url;

        public RapidUrl(string url)
        {
            _url = url;
            Parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList().AsReadOnly();
        }

        /// <summary>The parts between slashes: "RAPID", the task, the module, the name.</summary>
        public IList<string> Parts { get; private set; }

        public string TaskName { get { return Parts.Count > 1 ? Parts[1] : null; } }

        public string ModuleName { get { return Parts.Count > 2 ? Parts[2] : null; } }

        public static explicit operator RapidUrl(string url)
        {
            return new RapidUrl(url);
        }

        public static implicit operator string(RapidUrl url)
        {
            return url == null ? null : url._url;
        }

        public static RapidUrl operator +(RapidUrl url, char c)
        {
            return new RapidUrl(url._url + c);
        }

        public static RapidUrl operator +(RapidUrl url, string s)
        {
            return new RapidUrl(url._url + s);
        }

        public override string ToString()
        {
            return _url;
        }
    }
}
