/*
 * Exercises the POD file API end to end against a running stack: folders and entries, uploads read
 * back as parsed contents, paging, replacing uploads, renaming, folder and group permissions,
 * zipped downloads and deletion. Each test builds names through stack.Unique and sends requests as
 * Admin or as users from stack.NewUser, and the Client helpers fail the test on any status other
 * than the expected one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Xunit;

namespace obviLor.Tests
{
    /// <summary>
    /// Joins the xUnit collection named stack, so these tests don't run in parallel with other
    /// classes in it and get the Stack through the constructor.
    /// </summary>
    [Collection("stack")]
    public class PodTests
    {
        private readonly Stack stack;
        public PodTests(Stack stack) { this.stack = stack; }

        [Fact]
        public void UploadRecordsDataSourcesVariablesAndDoclets()
        {
            var folder = stack.Unique("pods");
            // A folder is an entry with IsDirectory set at the empty root path; its children use
            // the folder name plus a trailing slash as Path, the same form the server returns.
            var dir = Files.Create(stack.Admin, "pod", "", folder, true);
            var pod = Files.Create(stack.Admin, "pod", folder + "/", "a.rdlx");
            Assert.Equal(folder + "/", (string)pod["Path"]);
            var id = (int)pod["Id"];
            stack.Admin.Upload($"api/uploadPodFile/{id}", "a.rdlx", Files.Pod(Guid.NewGuid().ToString()));
            stack.Admin.Get($"api/checkPodFile/{id}");

            var read = stack.Admin.Get($"api/getPodFile/{id}");
            // Each Single fails unless exactly one datasource, variable or doclet was parsed, as
            // Files.Pod writes one of each; the variable written with type 5 and a select query
            // reads back with Type select.
            Assert.Equal("orders", (string)read["Datasources"].Single()["Name"]);
            Assert.Equal("region", (string)read["Variables"].Single()["Name"]);
            Assert.Equal("select", (string)read["Variables"].Single()["Type"]);
            var doclet = read["BodyItems"].Single();
            Assert.Equal("Header", (string)doclet["Name"]);
            Assert.Equal("region", (string)doclet["Variables"].Single()["Name"]);
            Assert.Equal("orders", (string)doclet["Datasources"].Single()["Name"]);
            Assert.True((bool)read["HasLocalRefs"]);

            // The folder listing holds only the uploaded entry, the root listing shows the folder
            // as a directory, getPodPaths includes the folder path with its slash, and an unknown
            // path answers 404 rather than an empty list.
            Assert.Equal(id, (int)stack.Admin.Get($"api/getPodFiles?path={folder}/").Single()["Id"]);
            Assert.Contains(stack.Admin.Get("api/getPodFiles?path="), p => (int)p["Id"] == (int)dir["Id"] && (bool)p["IsDirectory"]);
            Assert.Contains(folder + "/", stack.Admin.Get("api/getPodPaths").Select(p => (string)p));
            stack.Admin.Get("api/getPodFiles?path=nowhere/", HttpStatusCode.NotFound);
        }

        [Fact]
        public void PagesListFoldersFirstThenNames()
        {
            var folder = stack.Unique("paged");
            Files.Create(stack.Admin, "pod", "", folder, true);
            Files.Create(stack.Admin, "pod", folder + "/", "b.rdlx");
            Files.Create(stack.Admin, "pod", folder + "/", "a.rdlx");
            Files.Create(stack.Admin, "pod", folder + "/", "sub", true);
            // The folder holds sub, a.rdlx and b.rdlx, so TotalNumItems is 3; with folders first
            // and files by name, startIndex 0 and pageSize 2 give sub then a.rdlx, and startIndex
            // 2 gives b.rdlx. b.rdlx was created before a.rdlx, so creation order can't produce
            // this.
            var page = stack.Admin.Get($"api/getPodFilesPage?path={folder}/&pageSize=2&startIndex=0");
            Assert.Equal(3, (int)page["TotalNumItems"]);
            Assert.Equal(new[] { "sub", "a.rdlx" }, page["Data"].Select(p => (string)p["Name"]));
            page = stack.Admin.Get($"api/getPodFilesPage?path={folder}/&pageSize=2&startIndex=2");
            Assert.Equal(new[] { "b.rdlx" }, page["Data"].Select(p => (string)p["Name"]));
        }

        [Fact]
        public void ReplacingAnUploadNeedsTheFlagAndABadFileRollsBack()
        {
            var id = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("r") + ".rdlx")["Id"];
            var guid = Guid.NewGuid().ToString();
            stack.Admin.Upload($"api/uploadPodFile/{id}", "x.rdlx", Files.Pod(guid));
            // A second upload without replace=true fails with 500 even with valid content, and
            // truncated XML fails even with the flag; the reads below show the first upload
            // survives both, by GUID and byte for byte.
            stack.Admin.Upload($"api/uploadPodFile/{id}", "x.rdlx", Files.Pod(Guid.NewGuid().ToString()), HttpStatusCode.InternalServerError);
            stack.Admin.Upload($"api/uploadPodFile/{id}?replace=true", "x.rdlx", "<pod><broken", HttpStatusCode.InternalServerError);
            var read = stack.Admin.Get($"api/getPodFile/{id}");
            Assert.Equal(guid, (string)read["BodyItems"].Single()["Guid"]);
            Assert.Equal(Files.Pod(guid), stack.Admin.Http.GetStringAsync($"api/downloadPodFile/{id}").Result);

            // an upload whose body can't be read keeps the file it was to replace
            var broken = new System.Net.Http.StringContent("--cut\r\nContent-Disposition: form-data; name=\"file\"; filename=\"x.rdlx\"\r\n\r\n<pod>");
            // The boundary is declared as cut, but the body has no closing delimiter and stops
            // mid-file, so the form can't be read.
            broken.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=cut");
            Assert.Equal(HttpStatusCode.InternalServerError, stack.Admin.Http.PostAsync($"api/uploadPodFile/{id}?replace=true", broken).Result.StatusCode);
            stack.Admin.Get($"api/checkPodFile/{id}");
            Assert.Equal(guid, (string)stack.Admin.Get($"api/getPodFile/{id}")["BodyItems"].Single()["Guid"]);
            Assert.Equal(Files.Pod(guid), stack.Admin.Http.GetStringAsync($"api/downloadPodFile/{id}").Result);

            var newGuid = Guid.NewGuid().ToString();
            // A valid upload with replace=true does overwrite, shown by the new GUID.
            stack.Admin.Upload($"api/uploadPodFile/{id}?replace=true", "x.rdlx", Files.Pod(newGuid));
            Assert.Equal(newGuid, (string)stack.Admin.Get($"api/getPodFile/{id}")["BodyItems"].Single()["Guid"]);
        }

        [Fact]
        public void ABadFirstUploadRemovesTheEntry()
        {
            var id = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("bad") + ".rdlx")["Id"];
            // Content that isn't XML fails the first upload, and the entry made for it must then
            // be gone from the root listing.
            stack.Admin.Upload($"api/uploadPodFile/{id}", "x.rdlx", "not xml", HttpStatusCode.InternalServerError);
            Assert.DoesNotContain(stack.Admin.Get("api/getPodFiles?path="), p => (int)p["Id"] == id);
        }

        [Fact]
        public void RenameMovesTheEntry()
        {
            var folder = stack.Unique("mv");
            var dir = Files.Create(stack.Admin, "pod", "", folder, true);
            var pod = Files.Create(stack.Admin, "pod", "", stack.Unique("m") + ".rdlx");
            var id = (int)pod["Id"];
            var content = Files.Pod(Guid.NewGuid().ToString());
            stack.Admin.Upload($"api/uploadPodFile/{id}", "m.rdlx", content);
            // The JSON from create is edited and posted back whole, so updatePodFile gets every
            // field with only Path and Name changed, moving and renaming in one call.
            pod["Path"] = folder + "/";
            pod["Name"] = "moved.rdlx";
            stack.Admin.Post("api/updatePodFile", pod);
            var read = stack.Admin.Get($"api/getPodFile/{id}");
            Assert.Equal("moved.rdlx", (string)read["Name"]);
            Assert.Equal(folder + "/", (string)read["Path"]);
            Assert.Equal(content, stack.Admin.Http.GetStringAsync($"api/downloadPodFile/{id}").Result);

            // a renamed folder takes its entries and their uploads along
            dir["Name"] = folder + "b";
            // Renaming the folder moves its children: the file is listed under the new name with a
            // trailing slash and still downloads unchanged.
            stack.Admin.Post("api/updatePodFile", dir);
            Assert.Equal(id, (int)stack.Admin.Get($"api/getPodFiles?path={folder}b/").Single()["Id"]);
            Assert.Equal(content, stack.Admin.Http.GetStringAsync($"api/downloadPodFile/{id}").Result);
        }

        [Fact]
        public void PermissionsPassDownAFolderButNotToSeparateItems()
        {
            var (owner, ownerId) = stack.NewUser("Normal");
            var (other, _) = stack.NewUser("Normal");
            var folder = stack.Unique("private");
            var dir = Files.Create(stack.Admin, "pod", "", folder, true);
            var inherited = (int)Files.Create(stack.Admin, "pod", folder + "/", "in.rdlx")["Id"];
            var separate = (int)Files.Create(stack.Admin, "pod", folder + "/", "sep.rdlx")["Id"];
            // The separate item is public with no permission rows, while its folder is private
            // with read and write for the owner alone.
            stack.Admin.Post("api/updatePodPermissions", new { Id = separate.ToString(), isPrivate = false, isSeparate = true, Permissions = new object[0] });
            stack.Admin.Post("api/updatePodPermissions", new
            {
                Id = (string)dir["Id"], isPrivate = true, isSeparate = true,
                Permissions = new[] { new { Read = true, Write = true, User = new { Id = ownerId } } },
            });

            // The owner reads the inner file through the folder's rights; the other user gets 403
            // on it and on the folder listing, yet may read the separate item.
            owner.Get($"api/getPodFile/{inherited}");
            other.Get($"api/getPodFile/{inherited}", HttpStatusCode.Forbidden);
            other.Get($"api/getPodFiles?path={folder}/", HttpStatusCode.Forbidden);
            other.Get($"api/getPodFile/{separate}");
            // a new file in the folder takes the folder's privacy
            var later = (int)Files.Create(owner, "pod", folder + "/", "later.rdlx")["Id"];
            other.Get($"api/getPodFile/{later}", HttpStatusCode.Forbidden);
            other.Post("api/createPodFile", new { Path = folder + "/", Name = "x.rdlx", IsDirectory = false }, HttpStatusCode.Forbidden);
        }

        [Fact]
        public void GroupPermissionAdmitsItsMembers()
        {
            var (member, memberId) = stack.NewUser("Normal");
            var (other, _) = stack.NewUser("Normal");
            // Creating a group answers 201 Created, so that status is passed explicitly.
            var group = stack.Admin.Post("api/groups", new { Name = stack.Unique("readers"), Description = "", ChildUsers = new[] { new { Id = memberId } } }, HttpStatusCode.Created);
            var id = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("g") + ".rdlx")["Id"];
            stack.Admin.Post("api/updatePodPermissions", new
            {
                Id = id.ToString(), isPrivate = true, isSeparate = true,
                Permissions = new[] { new { Read = true, Group = new { Id = (string)group["Id"] } } },
            });
            // The group holds only Read, so its member may fetch the entry but gets 403 on
            // renaming it; a user outside the group can't even read it.
            member.Get($"api/getPodFile/{id}");
            other.Get($"api/getPodFile/{id}", HttpStatusCode.Forbidden);
            member.Post("api/updatePodFile", new { Id = id, Path = "", Name = "renamed.rdlx" }, HttpStatusCode.Forbidden);
        }

        [Fact]
        public void DownloadOneOrSeveralAsZip()
        {
            var a = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("d") + ".rdlx")["Id"];
            var b = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("d") + ".rdlx")["Id"];
            var podA = Files.Pod(Guid.NewGuid().ToString());
            stack.Admin.Upload($"api/uploadPodFile/{a}", "a.rdlx", podA);
            stack.Admin.Upload($"api/uploadPodFile/{b}", "b.rdlx", Files.Pod(Guid.NewGuid().ToString()));
            Assert.Equal(podA, stack.Admin.Http.GetStringAsync($"api/downloadPodFile/{a}").Result);
            // Ids go as repeated ids parameters; the first zip entry is expected to hold the first
            // id's content, so the test relies on entries following the id order.
            var zip = new ZipArchive(new MemoryStream(stack.Admin.Http.GetByteArrayAsync($"api/downloadPodFiles?ids={a}&ids={b}").Result));
            Assert.Equal(2, zip.Entries.Count);
            Assert.Equal(podA, new StreamReader(zip.Entries[0].Open()).ReadToEnd());
        }

        [Fact]
        public void DeleteFilesAndOnlyEmptyFolders()
        {
            var folder = stack.Unique("del");
            var dir = (int)Files.Create(stack.Admin, "pod", "", folder, true)["Id"];
            var id = (int)Files.Create(stack.Admin, "pod", folder + "/", "a.rdlx")["Id"];
            stack.Admin.Upload($"api/uploadPodFile/{id}", "a.rdlx", Files.Pod(Guid.NewGuid().ToString()));
            // A folder still holding a file can't be deleted and answers 500; once the file is
            // removed the same delete succeeds and the folder leaves the root listing.
            stack.Admin.Delete($"api/deletePodFileDirectory/{dir}", HttpStatusCode.InternalServerError);
            stack.Admin.Delete($"api/deletePodFile/{id}");
            stack.Admin.Delete($"api/deletePodFileDirectory/{dir}");
            Assert.DoesNotContain(stack.Admin.Get("api/getPodFiles?path="), p => (int)p["Id"] == dir);
        }
    }
}
