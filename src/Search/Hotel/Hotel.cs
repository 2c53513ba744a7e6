/*
 * Builds a Search by resolving a type name at run time and calling that type's constructor that
 * takes one SiteCategory argument.
 */
using System;
using System.Web;
using Velnefen.Search;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;


namespace Velnefen.Search.Hotel
{
    public static class Hotel
    {
        public static Search Create(string className, SiteCategory category)
        {
            Type type = Type.GetType(className);
            return Activator.CreateInstance(type, category) as Search;
        }
    }
}
