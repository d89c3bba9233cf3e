/*
 * Expands a report linked to a shared base template into a standalone report, then resolves its
 * styles. The template is validated first: only a static page header and/or footer, with slots and
 * overrides that point at literal text or image items. Each non-label page gets locked copies of
 * those bands, headers before its own bands and footers after. Override text or local images are
 * applied, and template resources are appended under new ids.
 */
namespace WebRaporMotoru;
public static class ReportTemplateInheritance
{
    public static ReportDefinition Resolve(ReportDefinition report)=>ReportStyles.Resolve(ResolveTemplate(report));
    private static ReportDefinition ResolveTemplate(ReportDefinition report)
    {
        ReportBaseTemplate? basis=report.BaseTemplate; if(basis is null)return report;
        if(basis.Id==Guid.Empty||basis.Version<1||!ReportDefinitionValidation.ValidName(basis.Name,100)
            ||basis.Bands is not {Length:>=1 and<=2}||basis.Resources is null||basis.Slots is null||basis.Overrides is null
            ||basis.Bands.Any(band=>band is null||band.Kind is not(ReportBandKind.PageHeader or ReportBandKind.PageFooter)
                ||band.Objects is null||band.HasVisibilityCondition||band.DataSourceId!=null||band.GroupId!=null
                ||band.Objects.Any(item=>!(item is ReportTextObject||item is ReportImageObject||item is ReportLineObject||item is ReportRectangleObject)
                    ||item.ConditionalRules.Any()
                    ||item is ReportTextObject text&&(text.Runs.Length>0||text.Value.Kind is not(ReportValueKind.Literal or ReportValueKind.System))))
            ||basis.Bands.Select(band=>band.Kind).Distinct().Count()!=basis.Bands.Length)
            throw new InvalidDataException("Ortak şablon sürümü ve statik başlık/altlık bantları geçerli olmalı.");
        ReportObject[] items=basis.Bands.SelectMany(band=>band.Objects).ToArray();
        // Slots must be unique and name a literal text or image item. Each override must target a
        // distinct slot, and resource ids must be valid and unique.
        if(items.Select(item=>item.Id).Distinct(StringComparer.Ordinal).Count()!=items.Length
            ||basis.Slots.Distinct(StringComparer.Ordinal).Count()!=basis.Slots.Length
            ||basis.Slots.Any(slot=>!items.Any(item=>item.Id==slot&&(item is ReportTextObject { Value.Kind: ReportValueKind.Literal } or ReportImageObject)))
            ||basis.Overrides.Any(slot=>slot is null||!basis.Slots.Contains(slot.ObjectId))
            ||basis.Overrides.Select(slot=>slot.ObjectId).Distinct(StringComparer.Ordinal).Count()!=basis.Overrides.Length
            ||basis.Resources.Any(resource=>resource is null||!ReportDefinitionValidation.ValidId(resource.Id))
            ||basis.Resources.Select(resource=>resource.Id).Distinct(StringComparer.Ordinal).Count()!=basis.Resources.Length)
            throw new InvalidDataException("Ortak şablon öğeleri, kaynakları ve düzenlenebilir alanları geçersiz.");
        // Template resources are renamed by position, so the second becomes sharedResource1. Every
        // template image must use one of them.
        Dictionary<string,string> map=basis.Resources.Select((resource,index)=>(resource.Id,"sharedResource"+index)).ToDictionary(item=>item.Id,item=>item.Item2,StringComparer.Ordinal);
        Dictionary<string,ReportTemplateSlot> overrides=basis.Overrides.ToDictionary(slot=>slot.ObjectId,StringComparer.Ordinal);
        HashSet<string> childResources=report.Resources.Select(resource=>resource.Id).ToHashSet(StringComparer.Ordinal);
        HashSet<ReportBandKind> kinds=basis.Bands.Select(band=>band.Kind).ToHashSet();
        ReportObject RewriteItem(ReportObject item)
        {
            ReportTemplateSlot? slot=overrides.GetValueOrDefault(item.Id);
            if(item is ReportImageObject image)
            {
                // An image override may carry only a resource id, and that id must exist among the
                // report's own resources. Without an override, the renamed template resource is
                // used.
                if(!map.TryGetValue(image.ResourceId,out string? shared)||slot is not null&&(slot.Text!=null||slot.ResourceId is null||!childResources.Contains(slot.ResourceId))) throw new InvalidDataException("Ortak şablonun resim alanı veya yerel resmi bulunamadı.");
                return image with{ResourceId=slot?.ResourceId??shared};
            }
            if(slot is null)return item;
            // Any other override must target a text item and carry text only; that text replaces
            // the literal value.
            if(item is not ReportTextObject text||slot.Text is null||slot.ResourceId!=null)throw new InvalidDataException("Ortak şablonun metin alanı geçersiz.");
            return text with{Value=text.Value with{Text=slot.Text}};
        }
        ReportPage Rewrite(ReportPage page,int index)
        {
            // Pages with Labels set do not receive the shared bands.
            if(page.Labels!=null)return page;
            if(page.Bands.Any(band=>kinds.Contains(band.Kind)))throw new InvalidDataException("Ortak şablona bağlamadan önce çakışan yerel başlık veya altlığı kaldırın.");
            // Overrides are looked up by the template item id before the copy's id is replaced.
            // For example, the third item of the first band on the first additional page becomes
            // shared1_0_2.
            ReportBand[] bands=basis.Bands.Select((band,bandIndex)=>band with{Id=$"shared{index}_{bandIndex}",Objects=band.Objects.Select((item,itemIndex)=>RewriteItem(item)with{Id=$"shared{index}_{bandIndex}_{itemIndex}",Locked=true}).ToArray()}).ToArray();
            return page with{Bands=[..bands.Where(band=>band.Kind==ReportBandKind.PageHeader),..page.Bands,..bands.Where(band=>band.Kind==ReportBandKind.PageFooter)]};
        }
        // BaseTemplate is cleared so the result no longer depends on the template. The main page
        // is index 0, and additional pages count from 1.
        return report with{BaseTemplate=null,Page=Rewrite(report.Page,0),
            AdditionalPages=report.AdditionalPages.Select((page,index)=>Rewrite(page,index+1)).ToArray(),
            Resources=[..report.Resources,..basis.Resources.Select(resource=>resource with{Id=map[resource.Id]})]};
    }
    public static void ValidateVersion(ReportBaseTemplate template)
    {
        // A stored template version must have an empty Overrides array; a null array also throws.
        if(template.Overrides is not {Length:0})throw new InvalidDataException("Ortak şablon sürümü rapora özel değer içeremez.");
        // The template is checked through the normal report validator by wrapping it in a minimal
        // report with one title band.
        ReportXml.Validate(new ReportDefinition{Title=template.Name,BaseTemplate=template,Page=new ReportPage{Bands=[new ReportBand
        {Id="templateSample",Kind=ReportBandKind.ReportTitle}]}});
    }
}
