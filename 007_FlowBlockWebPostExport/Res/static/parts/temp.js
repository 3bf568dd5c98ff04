plugins['WebPostExport'] = { main: '{{{maintemplate}}}' };
