using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Charting;

namespace WesternAstroPro.Pdf;
