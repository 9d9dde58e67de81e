/*
 * Declares what a project-creation wizard model exposes: access to Visual Studio services, the
 * project name and paths, and the created project's hierarchy. It also creates the project in a
 * solution and sets up Azure resources asynchronously.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Threading.Tasks;
using EnvDTE;
namespace Renvilia.VisualStudio.Azure
{
	public interface IPHPModel
	{
		IServiceProvider ServiceProvider{get;set;}
		bool IsDTECall{get;set;}
		string ProjectPath{ get; set; }
		string SolutionPath{ get; set; }
		string ProjectName{ get; set; }
		IVsHierarchy CreatedProjectHierarchy{ get; set; }
		void CreateProject(Solution solution);
		Task CreateAzureResourcesAsync();
	}
}
