/*
 * Imports and exports the loaded project's route as GPX, and opens the rescue/alerts management
 * dialog. Import reads every trkpt in the chosen file, numbers them in document order, and after
 * confirmation replaces the project's route points, saves, and refreshes the map, length and ETA.
 * Export sorts the route by Order into one track segment and writes each rule as a waypoint with
 * custom extension elements ahead of that track. The alerts handler reloads the project from disk
 * before showing the dialog, then refreshes the header labels. The three actions first require a
 * loaded project.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using KayakAudioguide.Models;
using KayakAudioguide.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using QRCoder;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Net.Http.Json;

namespace KayakAudioguide
{
    public partial class Form1 : Form
    {
        // ======================================================
        // IMPORT GPX
        // ======================================================

        private void ImportGpx()
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            using var dlg = new OpenFileDialog();
            dlg.Title = "Importer un fichier GPX";
            dlg.Filter = "Fichiers GPX (*.gpx)|*.gpx";
            dlg.Multiselect = false;

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                var doc = System.Xml.Linq.XDocument.Load(dlg.FileName);
                // The root's namespace is reused so trkpt lookups match files in the GPX 1.0, GPX
                // 1.1 or empty namespace alike; a file declaring trkpt in another namespace than
                // its root would yield zero points.
                var ns = doc.Root?.Name.Namespace ?? System.Xml.Linq.XNamespace.None;

                // Points from all trk and trkseg elements are flattened into one list with a
                // 1-based Order, so the third trkpt becomes Order 3. Parsing uses the invariant
                // culture so "45.5" reads the same on a French system. A trkpt lacking lat or lon
                // throws, which the catch below reports and nothing is replaced.
                var points = doc
                    .Descendants(ns + "trkpt")
                    .Select((x, index) => new RoutePointModel
                    {
                        Order = index + 1,
                        Lat = double.Parse(
                            x.Attribute("lat")!.Value,
                            System.Globalization.CultureInfo.InvariantCulture),
                        Lon = double.Parse(
                            x.Attribute("lon")!.Value,
                            System.Globalization.CultureInfo.InvariantCulture)
                    })
                    .ToList();

                if (points.Count == 0)
                {
                    MessageBox.Show("Aucun point de trace (trkpt) trouvé dans ce fichier GPX.");
                    return;
                }

                // Only a warning; the import still proceeds to the confirmation.
                if (points.Count > 2000)
                {
                    MessageBox.Show($"Le GPX contient {points.Count} points. Il sera préférable de le simplifier ensuite.");
                }

                var confirm = MessageBox.Show(
                    $"Importer {points.Count} points GPX et remplacer le parcours actuel ?",
                    "Import GPX",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes)
                    return;

                // Replacement happens only after the user says Yes, so declining leaves the
                // current route untouched.
                _project.RoutePoints.Clear();
                _project.RoutePoints.AddRange(points);
                ProjectStore.Save(_project, true);

                // The map is updated first, then the length and ETA labels are recomputed from the
                // new points.
                PushRouteToMap(true);
                UpdateRouteLength();
                UpdateRouteEta();

                MessageBox.Show($"GPX importé ✅\r\n{points.Count} points chargés.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur import GPX");
            }
        }

        private void ExportGpx()
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            // Sorting by Order makes the exported track follow the route sequence even if the list
            // itself is stored out of order.
            var points = _project.RoutePoints
                .OrderBy(p => p.Order)
                .ToList();

            // A single point cannot form a path, so the save dialog is never shown in that case.
            if (points.Count < 2)
            {
                MessageBox.Show("Le parcours doit contenir au moins 2 points.");
                return;
            }

            using var dlg = new SaveFileDialog();
            dlg.Title = "Exporter GPX";
            dlg.Filter = "Fichiers GPX (*.gpx)|*.gpx";
            // The default file name comes from the project name, e.g. "Lac.gpx" for a project
            // named Lac.
            dlg.FileName = _project.Name + ".gpx";

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                var ns = (System.Xml.Linq.XNamespace)"http://www.topografix.com/GPX/1/1";
                var agNs = (System.Xml.Linq.XNamespace)"https://audioguide.example/schema";

                var gpx =
                    new System.Xml.Linq.XElement(ns + "gpx",
                        new System.Xml.Linq.XAttribute("version", "1.1"),
                        new System.Xml.Linq.XAttribute("creator", "KayakAudioguide"),
                        new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "ag", agNs)
                    );

                var trkSeg = new System.Xml.Linq.XElement(ns + "trkseg");

                foreach (var p in points)
                {
                    trkSeg.Add(
                        new System.Xml.Linq.XElement(
                            ns + "trkpt",
                            new System.Xml.Linq.XAttribute("lat", p.Lat.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            new System.Xml.Linq.XAttribute("lon", p.Lon.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        )
                    );
                }

                var trk =
                    new System.Xml.Linq.XElement(ns + "trk",
                        new System.Xml.Linq.XElement(ns + "name", _project.Name),
                        trkSeg
                    );

                // Export des points audio en waypoints GPX (GPX 1.1 : les wpt avant le trk)
                if (_project.Rules != null)
                {
                    foreach (var r in _project.Rules)
                    {
                        // The waypoint name joins Id and Name, e.g. Id 4 and Name "Pont" give "4 -
                        // Pont". Audio files are joined with ", ", and a null Mp3 list yields an
                        // empty ag:audio element.
                        gpx.Add(
                            new System.Xml.Linq.XElement(
                                ns + "wpt",
                                new System.Xml.Linq.XAttribute("lat", r.Lat.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                new System.Xml.Linq.XAttribute("lon", r.Lon.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                new System.Xml.Linq.XElement(ns + "name", r.Id + " - " + r.Name),
                                new System.Xml.Linq.XElement(
                                    ns + "extensions",
                                    new System.Xml.Linq.XElement(agNs + "radius", r.RadiusM),
                                    new System.Xml.Linq.XElement(agNs + "audio", string.Join(", ", r.Mp3 ?? new List<string>())),
                                    new System.Xml.Linq.XElement(agNs + "id", r.Id)
                                )
                            )
                        );
                    }
                }

                // The track is appended only after the rule loop so every wpt precedes it in the
                // output.
                gpx.Add(trk);

                // The UTF-8 declaration with standalone="yes" is written at the top of the saved
                // file.
                var docGpx = new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XDeclaration("1.0", "UTF-8", "yes"),
                    gpx
                );

                docGpx.Save(dlg.FileName);
                MessageBox.Show("GPX exporté avec points audio ✅");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erreur export GPX");
            }
        }

        private void btnGestionSecoursAlertes_Click(object sender, EventArgs e)
        {
            if (_project == null)
            {
                MessageBox.Show("Charge un projet d'abord.");
                return;
            }

            if (_alertService == null)
            {
                MessageBox.Show("Le service d'alertes n'est pas initialisé.");
                return;
            }

            // The project is reloaded from its folder so the dialog edits the on-disk state, and
            // _project is replaced so the labels refreshed after the dialog closes show that same
            // object.
            var freshProject = KayakAudioguide.Services.ProjectStore.Load(_project.ProjectFolder);
            _project = freshProject;

            using var win = new GestionSecoursAlertesDialog(freshProject, _alertService);
            win.ShowDialog(this);

            lblProject.Text = $"Projet: {_project.Name} | ID: {_project.ProjectId} | Dossier: {_project.ProjectFolder}";

            // A null TenantCode is shown as DEFAULT.
            lblTenant.Text = _project.TenantCode ?? "DEFAULT";
        }
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on explicit disposal, not from a
            // finalizer, before the base form releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
