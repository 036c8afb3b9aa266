using System.Drawing.Drawing2D;
using QRCoder;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.Admin;
