/*
 * Builds the XML bodies and data-file URLs the tests upload, and creates POD or template entries
 * through a Client. Pod and Template both point their orders datasource at Data/orders.xml beside
 * the test binaries unless a URL is passed, so a test can name a missing file to make a run fail.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace obviLor.Tests
{
    /// <summary>POD and template files in the report engine stand-in's XML format (stubs/Engine/README.md).</summary>
    public static class Files
    {
        /// <summary>
        /// Turns the combined path into an absolute file: URI through Uri.AbsoluteUri, so the XML
        /// carries a URL rather than a bare path.
        /// </summary>
        public static string DataUrl(string name) => new Uri(Path.Combine(AppContext.BaseDirectory, "Data", name)).AbsoluteUri;

        public static string Pod(string guid, string dataUrl = null) =>
            $@"<pod>
  <datasources><datasource name=""orders"" type=""xml"" url=""{dataUrl ?? DataUrl("orders.xml")}""/></datasources>
  <variables><variable name=""region"" type=""5"" datasource=""orders"" select=""/orders/order/@region""/></variables>
  <doclets><doclet name=""Header"" guid=""{guid}"" variables=""region"" datasources=""orders""/></doclets>
</pod>";

        /// <summary>
        /// The pods element is written only when podGuid is given; the doubled braces leave
        /// ${customer} and ${region} in the body as literal text.
        /// </summary>
        public static string Template(string dataUrl = null, string podGuid = null) =>
            $@"<template>
  <datasources><datasource name=""orders"" type=""xml"" url=""{dataUrl ?? DataUrl("orders.xml")}""/></datasources>
  <variables>
    <variable name=""customer"" type=""6"" required=""true"" default=""Acme"" description=""Customer name""/>
    <variable name=""region"" type=""5"" datasource=""orders"" select=""/orders/order/@region""/>
  </variables>
  {(podGuid == null ? "" : $@"<pods><pod guid=""{podGuid}""/></pods>")}
  <body>Invoice for ${{customer}} in ${{region}}.</body>
</template>";

        /// <summary>Creates a folder or file entry (POD or template, by kind) and returns it.</summary>
        public static JToken Create(Client c, string kind, string path, string name, bool isDirectory = false) =>
            c.Post(kind == "pod" ? "api/createPodFile" : "api/createTemplate", new { Path = path, Name = name, IsDirectory = isDirectory });
    }
}
