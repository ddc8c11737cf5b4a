/*
 * Reads route points from GeoJSON, KML, GPX and CSV files through Geo.Read and checks names,
 * descriptions, elevations, ordering and the info text it returns. Geo.Dist and Geo.Turn give span
 * lengths and turning angles. The export tests write a project's poles to KML and GeoJSON and read
 * the files back.
 */
using System.IO;
using System.Linq;
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class GeoTests
    {
        /// <summary>
        /// Writes the text to a new temp file with the given extension, which Geo.Read uses to
        /// choose the format.
        /// </summary>
        static string Write(string ext, string text) { var p = TempFile(ext); File.WriteAllText(p, text); return p; }

        [Fact]
        public void Job12_GeoJsonLineTakesMarkLabels()
        {
            string info;
            // The line has three vertices. The separate Point lies within about a metre of the
            // first vertex, so its caption, description and elevation 140 land on pole 1.
            var pts = Geo.Read(Write(".geojson", "{\"type\":\"FeatureCollection\",\"features\":[" +
                "{\"type\":\"Feature\",\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[37.6,55.75],[37.6006,55.75],[37.6006,55.7504]]}}," +
                "{\"type\":\"Feature\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[37.60001,55.75,140]},\"properties\":{\"iconCaption\":\"ТП \\\"1\\\"\",\"description\":\"<b>ввод</b>\"}}]}"), out info);
            Assert.Equal(3, pts.Count);
            Assert.StartsWith("Опоры взяты по вершинам линии (3 точек)", info);
            Assert.Equal("ТП \"1\"", pts[0].Name);
            // The description loses its HTML tags, and the escaped quotes of the caption come back
            // as plain quotes.
            Assert.Equal("ввод", pts[0].Desc);
            Assert.True(pts[0].HasZ);
            // 0.0006° of longitude at latitude 55.75 is about 37.6 m; precision 0 compares whole
            // metres.
            Assert.Equal(37.6, Geo.Dist(pts[0], pts[1]), 0);
            // The line runs east and then north, a turn of 90°.
            Assert.Equal(90, Geo.Turn(pts[0], pts[1], pts[2]), 0);
        }

        [Fact]
        public void KmlGpxAndCsvMarks()
        {
            string info;
            var kml = Geo.Read(Write(".kml", "<kml><Placemark><name>Опора 2</name><Point><coordinates>37.601,55.75,0</coordinates></Point></Placemark>" +
                "<Placemark><name>Опора 1</name><description><![CDATA[<i>начало</i>]]></description><Point><coordinates>37.600,55.75</coordinates></Point></Placemark></kml>"), out info);
            // The placemarks appear in the order 2, 1 and come back sorted by the number in their
            // names.
            Assert.Equal(new[] { 1, 2 }, kml.Select(p => p.Num));
            Assert.Equal("начало", kml[0].Desc);
            Assert.False(kml[1].HasZ);

            var gpx = Geo.Read(Write(".gpx", "<gpx><trk><trkseg><trkpt lat=\"55.75\" lon=\"37.6\"><ele>150.5</ele></trkpt><trkpt lat=\"55.751\" lon=\"37.6\"/><trkpt lat=\"55.752\" lon=\"37.6\"><ele>151</ele></trkpt></trkseg></trk></gpx>"), out info);
            Assert.Equal(150.5, gpx[0].Elevation);
            Assert.False(gpx[1].HasZ);
            Assert.Equal(3, gpx.Count);

            // Comma decimals are read and the row with a word as latitude is skipped. The labels
            // carry no numbers, so the points keep their file order.
            var csv = Geo.Read(Write(".csv", "Широта;Долгота;Подпись\n55,75;37,60;опора Б\n55,751;37,60;опора А\nплохо;37;x\n"), out info);
            Assert.Equal(2, csv.Count);
            Assert.Equal("опора Б", csv[0].Name);
            Assert.Contains("в порядке их следования в файле", info);
            // With no header and a comma delimiter, the second point still reads as latitude
            // 55.751.
            Assert.Equal(55.751, Geo.Read(Write(".csv", "55.75,37.6\n55.751,37.6\n"), out info)[1].Lat);
        }

        [Fact]
        public void TurnWrapsAcrossNorth()
        {
            var a = new GeoPt { Lat = 55.74, Lon = 37.601 };
            var b = new GeoPt { Lat = 55.75, Lon = 37.6 };
            var c = new GeoPt { Lat = 55.76, Lon = 37.601 };
            // The path heads slightly west of north and then slightly east of north, bearings near
            // 357° and 3°. The turn must come out near 6°, not near 354°.
            Assert.True(Geo.Turn(a, b, c) < 10);
        }

        [Fact]
        public void Job13_ExportMarksPolesAndReadsBack()
        {
            var db = NewCatalog();
            var p = Route(40, "А23к", "П23", "А23к");
            p.Name = "Линия <1>";
            for (int i = 0; i < 3; i++) { p.PoleTable.Rows[i]["Lat"] = "55.75"; p.PoleTable.Rows[i]["Lon"] = (37.6 + i * 0.0006).ToString(ValueHelper.Culture); }
            // Clearing the latitude of pole 3 leaves two poles to export, the count ExportKml
            // returns.
            p.PoleTable.Rows[2]["Lat"] = "";
            // Marking pole 2 as faulty gives it the #pbad style and the remark at the end of its
            // description.
            var r = new CalcResult(); r.BadPoles.Add("2");
            var kml = TempFile(".kml");
            Assert.Equal(2, Geo.ExportKml(kml, p, db, r));
            var text = File.ReadAllText(kml);
            Assert.Contains("<name>Линия &lt;1&gt;</name>", text);
            Assert.Contains("<name>2 П23</name><description>Опора 2, П23 (Промежуточная одноцепная, СВ95-3). Пролёт до след.: 40.0 м. ЕСТЬ ЗАМЕЧАНИЯ РАСЧЁТА</description><styleUrl>#pbad</styleUrl>", text);
            Assert.Contains("<styleUrl>#pa</styleUrl>", text);
            string info;
            Assert.Equal(37.6006, Geo.Read(kml, out info)[1].Lon, 7);

            var json = TempFile(".geojson");
            // The GeoJSON export is given null in place of a calculation result.
            Geo.ExportGeoJson(json, p, db, null);
            Assert.Contains("\"marker-color\":\"#ff931e\"", File.ReadAllText(json));
            var back = Geo.Read(json, out info);
            Assert.Equal(2, back.Count);
            Assert.Equal("2 П23", back[1].Name);
        }
    }
}
