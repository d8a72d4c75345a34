using GalteMex.OWA.Authentication;
using System.Net.Mail;

namespace GalteMex.OWA
{
    // http://msdn.microsoft.com/en-us/library/windows/apps/windows.web.http.httpmethod.aspx
    internal enum APIMethodType { Get, Post, Put, Delete };
}
