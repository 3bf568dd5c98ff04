plugins['MaskFilter'] = { main: '{{{maintemplate}}}' };
