/*
 * Exercises the template endpoints of the shared running service. Each test has the Admin client
 * create file entries through Files, upload generated content, and then check what the service
 * reports back. The checks cover parsed data sources, variables and doclet pods, listings and
 * paging, permissions, downloads, renaming and deletion. Every test uses the one service instance,
 * so each folder and file name is built with Unique, and listing assertions are limited to the
 * test's own folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace obviLor.Tests
{
    [Collection("stack")]
    public class TemplateTests
    {
        private readonly Stack stack;
        public TemplateTests(Stack stack) { this.stack = stack; }

        [Fact]
        public void UploadRecordsDataSourcesVariablesAndPods()
        {
            // The same guid goes into the pod file and into the template. That link is what lets
            // getTemplate report the Header doclet pod.
            var podGuid = Guid.NewGuid().ToString();
            var pod = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("p") + ".rdlx")["Id"];
            stack.Admin.Upload($"api/uploadPodFile/{pod}", "p.rdlx", Files.Pod(podGuid));

            var folder = stack.Unique("templates");
            // The template is created under this folder's path plus a trailing slash, and the
            // listing calls below use that same path.
            Files.Create(stack.Admin, "template", "", folder, true);
            var id = (int)Files.Create(stack.Admin, "template", folder + "/", "t.docx")["Id"];
            stack.Admin.Upload($"api/uploadTemplate/{id}", "t.docx", Files.Template(podGuid: podGuid));
            stack.Admin.Get($"api/checkTemplate/{id}");

            var t = stack.Admin.Get($"api/getTemplate/{id}");
            Assert.Equal("orders", (string)t["Datasources"].Single()["Name"]);
            Assert.Equal(new[] { "customer", "region" }, t["Variables"].Select(v => (string)v["Name"]).OrderBy(n => n));
            var customer = t["Variables"].First(v => (string)v["Name"] == "customer");
            Assert.Equal("Acme", (string)customer["Value"]);
            Assert.True((bool)customer["Required"]);
            Assert.Equal("Header", (string)t["DocletPods"].Single()["DocletName"]);

            Assert.Equal(id, (int)stack.Admin.Get($"api/getTemplates?path={folder}/").Single()["Id"]);
            // The folder holds exactly one template, so with pageSize 5 TotalNumItems is 1, and a
            // page starting at index 1 has no data.
            Assert.Equal(1, (int)stack.Admin.Get($"api/getTemplatesPage?path={folder}/&pageSize=5")["TotalNumItems"]);
            Assert.Empty(stack.Admin.Get($"api/getTemplatesPage?path={folder}/&pageSize=5&startIndex=1")["Data"]);
            Assert.Contains(folder + "/", stack.Admin.Get("api/getTemplatePaths").Select(p => (string)p));

            // templateVarVals takes a list of templates and returns them with values filled in.
            // Here the region variable gains its possible values North and South.
            var filled = stack.Admin.Post("api/templateVarVals", new[] { t });
            var region = filled[0]["Variables"].First(v => (string)v["Name"] == "region");
            Assert.Equal(new[] { "North", "South" }, region["PossibleVals"].Select(v => (string)v));
        }

        [Fact]
        public void AFailedProcessingClearsTheProcessingMark()
        {
            var id = (int)Files.Create(stack.Admin, "template", "", stack.Unique("bad") + ".docx")["Id"];
            // Content that is not XML makes the upload answer 500. checkTemplate must still
            // succeed afterwards.
            stack.Admin.Upload($"api/uploadTemplate/{id}", "t.docx", "not xml", HttpStatusCode.InternalServerError);
            stack.Admin.Get($"api/checkTemplate/{id}");
        }

        [Fact]
        public void RenamePermissionsDownloadAndDelete()
        {
            var (owner, ownerId) = stack.NewUser("Normal");
            var (other, _) = stack.NewUser("Normal");
            var folder = stack.Unique("tf");
            var dir = (int)Files.Create(stack.Admin, "template", "", folder, true)["Id"];
            var id = (int)Files.Create(stack.Admin, "template", folder + "/", "t.docx")["Id"];
            var content = Files.Template();
            stack.Admin.Upload($"api/uploadTemplate/{id}", "t.docx", content);

            // The permissions are set on the folder, not the template. Its one entry grants read,
            // write and run only to the owner, so the other user gets 403 for both reading and
            // running.
            stack.Admin.Post("api/updateTemplatePermissions", new
            {
                Id = dir.ToString(), isPrivate = true, isSeparate = true,
                Permissions = new[] { new { Read = true, Write = true, Run = true, User = new { Id = ownerId } } },
            });
            owner.Get($"api/getTemplate/{id}");
            other.Get($"api/getTemplate/{id}", HttpStatusCode.Forbidden);
            other.Post("api/runReport", new { TemplateId = id, OutputFormat = "pdf" }, HttpStatusCode.Forbidden);

            // Downloads are raw content rather than JSON, so they go through the underlying
            // HttpClient. The multi-download returns a zip with one entry for the single id.
            Assert.Equal(content, owner.Http.GetStringAsync($"api/downloadTemplate/{id}").Result);
            var zip = new ZipArchive(new MemoryStream(owner.Http.GetByteArrayAsync($"api/downloadTemplates?ids={id}").Result));
            Assert.Equal(content, new StreamReader(zip.Entries.Single().Open()).ReadToEnd());

            var t = owner.Get($"api/getTemplate/{id}");
            t["Name"] = "renamed.docx";
            owner.Post("api/updateTemplate", t);
            Assert.Equal("renamed.docx", (string)owner.Get($"api/getTemplate/{id}")["Name"]);
            Assert.Equal(content, owner.Http.GetStringAsync($"api/downloadTemplate/{id}").Result);

            // While the folder still holds the template, deleting the folder answers 500. It
            // succeeds only after the template has been deleted.
            owner.Delete($"api/deleteTemplateDirectory/{dir}", HttpStatusCode.InternalServerError);
            other.Delete($"api/deleteTemplate/{id}", HttpStatusCode.Forbidden);
            owner.Delete($"api/deleteTemplate/{id}");
            owner.Delete($"api/deleteTemplateDirectory/{dir}");
            Assert.DoesNotContain(stack.Admin.Get("api/getTemplates?path="), x => (int)x["Id"] == dir);
        }
    }
}
