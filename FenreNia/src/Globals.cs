/*
 * Holds static access points for the running add-in, the Word application factory and the ribbon
 * collection. ThisAddIn and Factory accept a value only while their backing field is still null;
 * once a value is stored, any further assignment throws NotSupportedException. Ribbons is built
 * lazily on its first read from the factory's ribbon factory, so Factory must be assigned before
 * Ribbons is first read, and later reads reuse the same collection.
 */
namespace FenreNia
{
    using System;
    using System.Diagnostics;
    using Word = Microsoft.Office.Interop.Word;
    using Microsoft.Office.Tools.Word.Extensions;
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed partial class Globals
    {
        
        /// <summary>
        /// Private so no instance can be made; every member is static.
        /// </summary>
        private Globals()
        {
        }
        
        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return Globals._ThisAddIn;
            }
            set
            {
                if ((Globals._ThisAddIn == null))
                {
                    Globals._ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static global::Microsoft.Office.Tools.Word.ApplicationFactory Factory
        {
            get
            {
                return Globals._factory;
            }
            set
            {
                if ((Globals._factory == null))
                {
                    Globals._factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((Globals._ThisRibbonCollection == null))
                {
                    // Reads Factory's stored value directly, which is why Factory has to be set
                    // before this first read.
                    Globals._ThisRibbonCollection = new ThisRibbonCollection(((global::Microsoft.Office.Tools.Factory)Globals._factory).GetRibbonFactory());
                }
                return Globals._ThisRibbonCollection;
            }
        }
    }
}
