/*
 * Plain data holder for one version: notes, posting time, visibility text and a Files list that
 * starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;

public class DLVersion
{
    public string Id { get; set; }
    public string ReleaseNote { get; set; }
    public string VersionNote { get; set; }
    public string Name { get; }
    public DateTime Posted { get; set; }
    public string Visibility { get; set; }
    public List<DLFile> Files { get; set; } = [];
}
