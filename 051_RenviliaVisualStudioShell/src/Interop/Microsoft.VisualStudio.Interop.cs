/*
 * Mirrors the host's edition numbering as two enums. Editions rank by value, while sub-editions
 * are distinct bits that can be combined.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell.Interop
{
    public enum SKUEdition
    {
        SKUEdition_None         = 0,
        SKUEdition_Express      = 500,
        SKUEdition_Standard     = 1000,
        SKUEdition_Professional = 2000,
        SKUEdition_AcademicProfessional = 2100,
        /// <summary>
        /// Shares 2100 with AcademicProfessional, so a value of 2100 equals both members.
        /// </summary>
        SKUEdition_AcademicStudent = 2100,
        SKUEdition_AcademicStudentMSDNAA = 2200,
        SKUEdition_AcademicEnterprise = 2300,
        SKUEdition_Book = 2400,
        SKUEdition_DownloadTrial = 2500,
        SKUEdition_Enterprise   = 3000,
        /// <summary>
        /// Evaluates to 1000 + 500 = 1500.
        /// </summary>
        SKUEdition_VSTO         = SKUEdition_Standard + 500 // Visual Studio Tools for Office edition
    };

    public enum SubSKUEdition
    {
        /// <summary>
        /// Each later member is a distinct power of two, so values combine with OR and test with
        /// AND, e.g. VC | CSharp = 5.
        /// </summary>
        SubSKUEdition_None          = 0,
        SubSKUEdition_VC            = 1,
        SubSKUEdition_VB            = 2,
        SubSKUEdition_CSharp        = 4,
        SubSKUEdition_Architect     = 8,
        SubSKUEdition_IDE           = 16,
        SubSKUEdition_JSharp        = 32,
        SubSKUEdition_Web           = 64,
        SubSKUEdition_TeamEditionDevelopers  = 128,
        SubSKUEdition_Test          = 256,
        SubSKUEdition_TFC           = 512,
        SubSKUEdition_Data          = 1024,
        SubSKUEdition_VSLS          = 2048,
        SubSKUEdition_Phone         = 4096,
        SubSKUEdition_SSDS          = 8192
    };
}
