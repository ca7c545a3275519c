/*
 * Application page declaring a QueryBuilder1 field; its Page_Load is empty and adds no behavior of
 * its own.
 */
using System;

using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using Lorlevo.SPS2010.WebParts.BriroMex;

namespace Lorlevo.SPS2010.WebParts.Layouts.BriroMex
{
    public class CrossViewQuery : LayoutsPageBase
    {
        protected QueryBuilder QueryBuilder1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
