/*
 * Base for the data managers. It supplies a connection string that is read once and then cached,
 * and a helper that binds SQL parameters. It also exposes request-bound values (the user name and
 * the mapped upload folders), which need HttpContext.Current and so only work inside a request.
 */
using System.Configuration;
using System.Data.SqlClient;
using obviLor.BusinessLogic;
using log4net;
using System.Web;

namespace obviLor.Controllers.Managers
{
	public class DbMgr
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(DbMgr));

		protected string connectionString;

		/// <summary>
		/// Reads the named connection string from configuration on the first call, then returns the
		/// cached value.
		/// </summary>
		public string connStr() { return connectionString ?? (connectionString = ConfigurationManager.ConnectionStrings["ElreNex"].ConnectionString); }

		protected void SetParam(SqlCommand cmd, string name, 
			System.Data.SqlDbType type, object value)
		{
			cmd.Parameters.Add(name, type);
			cmd.Parameters[name].Value = value;
		}

		protected string ContextUsername {
			get{
				return HttpContext.Current.User.Identity.Name;
			}
		}

		protected string PodUploadPath {
			get{
				return HttpContext.Current.Server.MapPath(AppConstants.PodUploadDir);
			}
		}


		protected string TemplateUploadPath {
			get{
				return HttpContext.Current.Server.MapPath(AppConstants.TemplateUploadDir);
			}
		}
}
}
