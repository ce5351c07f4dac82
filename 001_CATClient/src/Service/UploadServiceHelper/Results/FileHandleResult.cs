/*
 * An immutable pair of flags from HandleFile: whether to stop the whole upload configuration, and
 * whether the file was skipped as already processed.
 */
namespace PrinoVan.Service.UploadServiceHelper.Results
{
	public class FileHandleResult
	{
		public bool StopUploadOfThisConfiguration { get; }
		public bool IsFileAlreadyProcessed { get; }

		public FileHandleResult(bool stopUploadOfThisConfiguration, bool isFileAlreadyProcessed)
		{
			StopUploadOfThisConfiguration = stopUploadOfThisConfiguration;
			IsFileAlreadyProcessed = isFileAlreadyProcessed;
		}
	}
}
