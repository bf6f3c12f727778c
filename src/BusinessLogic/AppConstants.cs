/*
 * Builds the template and pod upload directories by appending fixed backslash suffixes to
 * ConfigManager.Instance.UploadsDir, which is read again on each property access.
 */
using obviLor.Controllers.Managers;

namespace obviLor.BusinessLogic
{
	public class AppConstants
	{
		public const string TEMPLATE_UPLOAD_DIR_SUFFIX = @"\uploads\templates";
		public const string POD_UPLOAD_DIR_SUFFIX = @"\uploads\pods";

		public static string TemplateUploadDir { get { return ConfigManager.Instance.UploadsDir + TEMPLATE_UPLOAD_DIR_SUFFIX; } }
		public static string PodUploadDir { get { return ConfigManager.Instance.UploadsDir + POD_UPLOAD_DIR_SUFFIX; } }
	}
}
