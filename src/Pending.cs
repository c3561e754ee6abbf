// THROWAWAY placeholders so the tree compiles while the real types are written. Each owner deletes its block.
using Microsoft.Web.WebView2.Core;
namespace DravaLia;
