/*
 * Stores independent boolean switches over compute types, operating systems, Office versions and
 * protocols, one flag per option rather than an enum, so any combination can be on at once.
 */
namespace Models;

public class BundleFilter
{
    public int Id { get; set; }
    public bool Graphics { get; set; }
    public bool GraphicsPro { get; set; }
    public bool Linux { get; set; }
    public bool Office2010 { get; set; }
    public bool Office2013 { get; set; }
    public bool Office2016 { get; set; }
    public bool Office2019 { get; set; }
    public bool PCoIP { get; set; }
    public bool Performance { get; set; }
    public bool Power { get; set; }
    public bool PowerPro { get; set; }
    public bool Standard { get; set; }
    public bool Value { get; set; }
    public bool WSP { get; set; }
    public bool Windows10 { get; set; }
    public bool Windows19 { get; set; }
    public bool Windows7 { get; set; }
}
